/*
 * Static helpers that build or change MultiLangString values. FillEmptyLang stores a plain string
 * under Language.Undefined. UpdateCurrentLang parses a ';'-separated compound string, or takes an
 * existing value, and sets the current-language entry.
 */
using QUADATO.Harness.Common;
using QUADATO.Harness.Common.LrsSystem;
using QUADATO.Harness.Core.Lrs;
using QUADATO.Harness.Core.MultiLanguage;

namespace QUADATO.Harness.StdProviders.MasterData
{
	public class MultiLangResolver
	{
    public static MultiLangString FillEmptyLang(string value)
    {
      MultiLangString res = new MultiLangString();
      res.Add(Language.Undefined, value);

      return res; 
    }

    public static MultiLangString UpdateCurrentLang(string compoundString, string value)
    {
      MultiLangString multiValue = new MultiLangString(compoundString, ';');

      // An empty value first removes the current-language entry. A failed removal is only logged,
      // and SetCurrent still runs with the empty string.
      if (value == string.Empty)
			{
        if(!multiValue.RemoveCurrent())
        {
          Log.Error("Could not remove current language " + Lrs.GetApplicationLanguage().ToString() + " from string " + compoundString);
        }
      }

      return UpdateCurrentLang(multiValue, value);
    }

    public static MultiLangString UpdateCurrentLang(MultiLangString multiValue, string value)
    {
      multiValue.SetCurrent(value);

      return multiValue;
    }
  }
}
