/*
 * Holds an error's text and numeric code, set from a message, a code, both, or an exception.
 */
using System;
using System.Runtime.InteropServices;

namespace Fennovo.Service.Response
{
    public class Error
    {
        public Error(string message, int code)
        {
            Message = message;
            Code = code;
        }

        public Error(string message) => Message = message;

        /// <summary>
        /// Message stays null here, as Code stays 0 in the message-only constructor.
        /// </summary>
        public Error(int code) => Code = code;
        
        public Error(Exception exception)
        {
            // The code is the HRESULT that interop maps this exception to.
            Code = Marshal.GetHRForException(exception);
            Message = Helper.GetMessages(exception);
        }
        
        public Error() { }

        public string Message { get; set; }

        public int Code { get; set; }
    }
}
