using System;

namespace Cosmos.Database
{
    /// <summary>
    /// A MyDbCommand failure: the inner exception with its message, tagged with where it came from.
    /// </summary>
    public class MyExceptions : Exception
    {
        public ExceptionTypes ExceptionType { get; private set; }

        public MyExceptions(Exception innerException, ExceptionTypes exceptionType)
            : base(innerException.Message, innerException)
        {
            this.ExceptionType = exceptionType;
        }
    }
}
