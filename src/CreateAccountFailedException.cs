using System;

namespace ZaldeNix
{
    /// <summary>
    /// Exception that fires when trying to create an account fails
    /// </summary>
    public sealed class CreateAccountFailedException : Exception
    {
        public CreateAccountFailedException()
        {
        }

        public CreateAccountFailedException(string message)
            : base(message)
        {
        }

        public CreateAccountFailedException(string message, ulong reasonCode, Exception innerException)
            : base(message, innerException)
        {
            // The reason code is kept in Exception.Data under "Reason" as a boxed ulong, so
            // readers must unbox it as ulong.
            Data["Reason"] = reasonCode;
        }
    }
}
