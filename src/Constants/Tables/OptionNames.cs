/*
 * Holds fixed option key strings such as "lastchange" and "currencyfactor". It is not a Table and
 * takes no prefix; Cpm exposes one instance as OptionsNames, outside its Tables() list.
 */
namespace QUADATO.Harness.StdProviders.Constants.Tables
{
    public class OptionNames
    {
        public OptionNames()
        {
            Lastchange = "lastchange";
            Build = "build";
            MinorBuild = "minorbuild";
            Type = "type";
            Currency1 = "currency1";
            Currency2 = "currency2";
            CurrencyFactor = "currencyfactor";
        }

        public string Lastchange { get; }
        public string Build { get; }
        public string MinorBuild { get; }
        public string Type { get; }
        public string Currency1 { get; }
        public string Currency2 { get; }
        public string CurrencyFactor { get; }
    }
}
