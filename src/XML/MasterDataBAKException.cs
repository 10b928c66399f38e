/*
 * Two exception types deriving from MultiLangException. One has only a parameterless constructor;
 * the other also accepts a message, which it passes to the base constructor.
 */
using QUADATO.Harness.Common.Exceptions;

namespace QUADATO.Harness.StdProviders.XML
{
    public class STDProviderBAKException : MultiLangException
    {
        #region Construction

        public STDProviderBAKException() : base() { }

        #endregion
    }

    public class STDProviderBAKCreateException : MultiLangException
    {
        #region Construction

        public STDProviderBAKCreateException() : base() { }

        public STDProviderBAKCreateException(string msg) : base(msg) { }

        #endregion
    }
}
