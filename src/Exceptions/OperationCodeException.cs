/*
 * Exception that carries an OperationCode alongside the message and inner exception, so a handler
 * can read which code a failure stands for.
 */
using System;
using System.Runtime.Serialization;
using static TraceTrainerNet8.Commons.MetaData;

namespace TraceTrainerNet8.Exceptions
{
    public class OperationCodeException : Exception
    {
        public OperationCode OperationCode { get; }

        /// <summary>
        /// Passes no message, so Message falls back to the base Exception default text.
        /// </summary>
        public OperationCodeException(OperationCode operationCode)
        {
            OperationCode = operationCode;
        }

        /// <summary>
        /// Omitting the code gives OperationCode.未知错误.
        /// </summary>
        public OperationCodeException(string message, OperationCode operationCode = OperationCode.未知错误) : base(message)
        {
            OperationCode = operationCode;
        }

        public OperationCodeException(string message, Exception innerException, OperationCode operationCode) : base(message, innerException)
        {
            OperationCode = operationCode;
        }

        protected OperationCodeException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
