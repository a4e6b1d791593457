/*
 * Exception type for CANlib failures that writes an NLog error entry as each instance is built.
 * Any exception the logger throws is caught and kept in LoggerException, so logging never replaces
 * the exception being constructed. The status-code constructor also stores the CANlib status as
 * InnerCode, from which InnerMessage fetches CANlib's error text.
 */
using canlibCLSNET;
using TorvoTo.InterfaceDrivers.Common;
using NLog;
using System;

namespace TorvoTo.InterfaceDrivers.Kvaser
{
    public class KvaserException : Exception
    {
        private static readonly Logger Logger = LogManager.GetLogger("InterfaceDrivers.Kvaser");

        public Exception LoggerException { get; private set; }
        public string InnerMessage
        {
            get
            {
                string mes;
                // Looks the text up on every read by casting InnerCode back to a CANlib status;
                // with the other constructors InnerCode keeps its default value.
                Canlib.canGetErrorText((Canlib.canStatus)this.InnerCode, out mes);
                return mes;
            }
        }
        public InterfaceError InnerCode { get; private set; }

        public KvaserException(bool factory = false) : base()
        {
            try { Logger.Error("KvaserException thrown, Factory: '{0}'", factory); }
            catch (Exception e) { LoggerException = e; }
        }

        public KvaserException(string message, KvaserCanInterface canInterface = null) : base(message)
        {
            try { Logger.Error("KvaserException thrown, Message: '{0}', {1}", message, canInterface == null ? string.Empty : string.Format("Channel: '{0}'", canInterface.ToString())); }
            catch (Exception e) { LoggerException = e; }
        }

        public KvaserException(string message, Exception inner) : base(message, inner)
        {
            try { Logger.Error("KvaserException thrown, Message: '{0}'", message); }
            catch (Exception e) { LoggerException = e; }
        }

        public KvaserException(string message, Canlib.canStatus innerCode, KvaserCanInterface canInterface = null, Exception inner = null) : base(message, inner)
        {
            try
            {
                // Set before logging because the log line reads InnerMessage, which depends on
                // InnerCode.
                InnerCode = (InterfaceError)innerCode;
                Logger.Error("KvaserException thrown, Message: '{0}', InnerMessage: '{1}', InnerCode: '{2}', {3}", new object[] { message, InnerMessage, innerCode, canInterface == null ? string.Empty : string.Format("Channel: '{0}'", canInterface.ToString()) });
            }
            catch (Exception e) { LoggerException = e; }
        }
    }
}
