/*
 * Base for a serial-port device: the constructor only stores the port settings, and a subclass
 * must call CreateComDevice to build the SerialPort, attach the data and error handlers, and open
 * it. Failures are logged and published on App.MessageHub as ComDeviceErrorMessage. Close
 * publishes an availability message. Subclasses share the device field and read incoming text in
 * their OnDataRecieved override.
 */
using System;
using System.IO.Ports;
using ElriZa.Messages;
using NLog;

namespace ElriZa.Core.Com
{
    public abstract class BaseComDevice
    {
        #region Variables
        private readonly string port;
        private readonly int baudRate;
        private readonly Parity parity;
        private readonly StopBits stopBits;
        private readonly int dataBits;
        /// <summary>
        /// CreateComDevice and OpenPort return these status codes instead of throwing.
        /// </summary>
        protected const int ERROR = -1;
        protected const int OK = 0;
        /// <summary>
        /// Null until CreateComDevice succeeds. After a failed open it stays non-null but closed,
        /// so OpenPort can be tried on it again.
        /// </summary>
        protected SerialPort device;
        #endregion

        #region Protected
        protected static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        #endregion

        public BaseComDevice(string port, int baudRate, Parity parity, StopBits stopBits, int dataBits)
        {
            this.port = port;
            this.baudRate = baudRate;
            this.parity = parity;
            this.stopBits = stopBits;
            this.dataBits = dataBits;
        }

        /// <summary>
        /// Обработка события на получение данных с COM-порта
        /// </summary>
        protected abstract void OnDataRecieved(object sender, SerialDataReceivedEventArgs e);

        /// <summary>
        /// Открыт ли порт
        /// </summary>
        public bool IsOpen
        {
            get
            {
                return device != null && device.IsOpen;
            }
        }

        /// <summary>
        /// Закрытие порта
        /// </summary>
        public virtual void Close()
        {
            if (device != null && device.IsOpen)
            {
                device.Close();
            }

            // Published even when the port was never created or opened, so subscribers always see
            // the device as unavailable after Close.
            App.MessageHub.Publish(new ComDeviceAvaliabilityMessage(this, false));
        }

        /// <summary>
        /// Открытие порта
        /// </summary>
        protected int OpenPort()
        {
            // Expects device to be non-null, so this only runs after CreateComDevice has built the
            // port.
            try
            {
                device.Open();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Ошибка подключения: " + ex.Message);
                App.MessageHub.Publish(new ComDeviceErrorMessage(this, "Ошибка подключения: " + ex.Message));
                return ERROR;
            }
            return OK;
        }

        /// <summary>
        /// Создание COM-объекта
        /// </summary>
        protected int CreateComDevice()
        {
            try
            {
                // Invalid settings can make the constructor or a property setter throw. The catch
                // turns that into ERROR before any handler is attached.
                device = new SerialPort(port)
                {
                    BaudRate = baudRate,
                    Parity = parity,
                    StopBits = stopBits,
                    DataBits = dataBits,
                    Handshake = Handshake.None
                };
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Ошибка при создании объекта SerialPort");
                App.MessageHub.Publish(new ComDeviceErrorMessage(this, "Не удалось создать подключение к устройству"));
                return ERROR;
            }

            // Handlers are attached before the port opens, so no event from the newly opened port
            // is missed. The result of opening becomes this method's result.
            device.DataReceived += new SerialDataReceivedEventHandler(OnDataRecieved);
            device.ErrorReceived += new SerialErrorReceivedEventHandler(OnError);

            return OpenPort();
        }

        /// <summary>
        /// Обработка события на ошибку при работе с COM-портом
        /// </summary>
        protected virtual void OnError(object sender, SerialErrorReceivedEventArgs e)
        {
            Logger.Error(e.EventType.ToString());
            App.MessageHub.Publish(new ComDeviceErrorMessage(this, e.EventType.ToString()));
        }
    }
}
