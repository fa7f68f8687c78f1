using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;

namespace ElriZa.Helpers
{
    /// <summary>
    /// Последовательные порты, имеющиеся в системе
    /// </summary>
    public static class SerialPortHelper
    {
        /// <summary>
        /// Имя порта и текст, под которым он показывается в списке
        /// </summary>
        public static Dictionary<string, string> GetSerialPortDevices()
        {
            return SerialPort.GetPortNames().Distinct().OrderBy(name => name).ToDictionary(name => name, name => name);
        }

        public static bool IsPortExist(string port)
        {
            return SerialPort.GetPortNames().Contains(port);
        }
    }
}
