using IxbeNia.Ports;
using System;

namespace IxbeNia.Ports
{
    public class ResponseException : Exception
    {
        public StatusCode StatusCode => statusCode;
        private StatusCode statusCode;

        /// <summary>
        /// Some codes map to an empty message, so the dialog shows only the code for them.
        /// </summary>
        public override string Message
        {
            get
            {
                switch(statusCode)
                {
                    case StatusCode.E1:
                        return "Syntax error";
                    case StatusCode.E2:
                        return "";
                    case StatusCode.E3:
                        return "Incorrect parameters (offset, data etc.)";
                    case StatusCode.E4:
                        return "Operation failed (bootloader or firmware not specified)";
                    case StatusCode.E7:
                        return "";
                    default:
                        return "Unknown error";
                }
            }
        }

        public ResponseException(StatusCode statusCode)
        {
            this.statusCode = statusCode;
        }

        /// <summary>
        /// Passes when the reply contains ":OK" anywhere. Otherwise it tries to parse the whole
        /// reply as a StatusCode, then only its last two characters. A reply that parses as neither,
        /// or as a code without a case here, throws Unknown. A reply shorter than two characters
        /// throws ArgumentOutOfRangeException from Remove.
        /// </summary>
        public static void Check(string result)
        {
            // OK
            if(result.Contains(":OK"))
                return;

            StatusCode code;
            // Enum.TryParse also accepts numeric text, so a reply ending in two digits parses as
            // whatever code has that value.
            if(Enum.TryParse(result, out code) || Enum.TryParse(result.Remove(0, result.Length - 2), out code))
            {
                switch(code)
                {
                    case StatusCode.OK:
                        return;
                    case StatusCode.E1:
                        throw new ResponseException(StatusCode.E1);
                    case StatusCode.E2:
                        throw new ResponseException(StatusCode.E2);
                    case StatusCode.E3:
                        throw new ResponseException(StatusCode.E3);
                    case StatusCode.E4:
                        throw new ResponseException(StatusCode.E4);
                    case StatusCode.E7:
                        throw new ResponseException(StatusCode.E7);
                    default:
                        throw new ResponseException(StatusCode.Unknown);
                }
            }
            else
                throw new ResponseException(StatusCode.Unknown);
        }
    }
}
