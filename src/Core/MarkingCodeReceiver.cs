using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Threading;
using System.Security.Cryptography;
using System.Text;
using ElriZa.Helpers;
using ElriZa.Messages;
using Newtonsoft.Json;
using NLog;

namespace ElriZa.Core
{
    public class MarkingCodeReceiver
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public const string ABSOLUTEPATH = "/check/code";
        
        /// <summary>
        /// Start failures with these codes are reported as the port being unavailable; any other
        /// start failure is wrapped in a generic exception.
        /// </summary>
        private enum HttpListenerErrorCode
        {
            OperationAborted = 995,
            AddressAlreadyInUse = 10048
        }
        
        private readonly HttpListener _listener;
        private readonly int _port;

        /// <summary>
        /// Start sets this before launching the accept loop; Stop clears it before stopping the
        /// listener, so the loop reads the resulting exception as a shutdown.
        /// </summary>
        private bool _isRunning = false;
        
        /// <summary>
        /// Makes repeat calls to SubscribeToHub no-ops.
        /// </summary>
        private bool _isSubscribed;

        /// <summary>
        /// True while a POST is being processed. It is volatile so request tasks on other threads
        /// read the current value.
        /// </summary>
        private volatile bool _isBusy;
        
        /// <summary>
        /// Registers only the loopback prefix; listening does not begin until Start.
        /// </summary>
        public MarkingCodeReceiver(int port)
        {
            _port = port;
            _listener = new HttpListener();
            _listener.Prefixes.Add($"http://127.0.0.1:{_port}/");
            Logger.Info("HTTP-сервер инициализирован на порту {Port}", _port);
        }
        
        /// <summary>
        /// Throws while App.MessageHub is still null. This must run before requests arrive;
        /// otherwise no response reaches OnCheckResultMessage and every check ends in a 504
        /// timeout.
        /// </summary>
        public void SubscribeToHub()
        {
            if (_isSubscribed) return;
            
            if (App.MessageHub == null)
            {
                throw new InvalidOperationException("App.MessageHub равен null. Подписка возможна только после завершения App.OnStartup.");
            }

            App.MessageHub.Subscribe<SyririoKassaMarkingCodeReceiverResponseMessage>(
                OnCheckResultMessage);          
            
            _isSubscribed = true;
        }

        public void Start()
        {
            Logger.Info($"Запуск HTTP-сервера");
            // A second Start while already running only logs and returns.
            if (_isRunning) return;

            try
            {
                // _isRunning is set only after the port is bound, and before RunLoop is launched,
                // so the loop's condition is true on entry.
                _listener.Start();
                _isRunning = true;
                Logger.Info($"HTTP-сервер запущен");
                Task.Run(RunLoop);
            }
            catch (HttpListenerException ex) when (ex.ErrorCode == (int)HttpListenerErrorCode.OperationAborted || ex.ErrorCode == (int)HttpListenerErrorCode.AddressAlreadyInUse)
            {
                Logger.Error(ex, $"Порт {_port} уже занят.");
                
                throw new InvalidOperationException($"Порт {_port} уже занят. Укажите в настройках другой порт", ex);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Не удалось запустить HTTP-сервер.");
                
                throw new Exception($"Не удалось запустить HTTP-сервер.", ex);
            }
        }

        public void Stop()
        {
            Logger.Info($"Остановка HTTP-сервера");
            
            if (!_isRunning) return;
            
            // Clearing the flag first lets RunLoop treat the exception from its blocked GetContext
            // as a shutdown and exit.
            _isRunning = false;
            
            try
            {
                // Listener errors during stop are logged, not thrown.
                _listener.Stop();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Ошибка при остановке HTTP-сервер.");
            }
            
            Logger.Info("HTTP-сервер остановлен.");
        }

        /// <summary>
        /// Accept loop on a pool thread: GetContext blocks until a request arrives, and each
        /// request gets its own task so the next one can be accepted at once.
        /// </summary>
        private void RunLoop()
        {
            while (_isRunning)
            {
                try
                {
                    var context = _listener.GetContext();
                    
                    // Запрос обрабатывается в своей задаче: пока он ждёт проверки, следующие получают «ресурс занят»,
                    // а ошибка одного запроса (клиент ушёл до ответа) не останавливает цикл
                    Task.Run(() => HandleRequest(context))
                        .ContinueWith(task => Logger.Error(task.Exception, "Ошибка обработки запроса."), TaskContinuationOptions.OnlyOnFaulted);
                }
                catch (HttpListenerException)
                {
                    // During shutdown the listener exception ends the loop quietly; while still
                    // running it is rethrown, which ends RunLoop and faults its task.
                    if (!_isRunning) break;
                    else throw;
                }
                catch (Exception ex)
                {
                    // Other errors are logged and the loop keeps accepting, unless it is shutting
                    // down.
                    if (!_isRunning) 
                        break;
                    Logger.Error(ex, "Ошибка обработки запроса.");
                }
            }
        }

        private void HandleRequest(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            var path = request.Url.AbsolutePath;
            
            // The busy check runs before routing, so while a check is pending even requests to
            // other paths get 503 rather than 404.
            if (_isBusy)
            {
                SendResponse(response, HttpStatusCode.ServiceUnavailable, new {
                    title  = "Доступ к ресурсу ограничен",
                    description = "Ресурс занят. Пожалуйста, повторите попытку позже."
                });
                Logger.Warn("Отклонён новый запрос: ресурс занят.");
                return;
            }
            
            // Anything other than a POST to ABSOLUTEPATH, for example GET /check/code, gets 404.
            if (request.HttpMethod == "POST" && path == ABSOLUTEPATH)
            {
                ProcessPostRequest(request, response);
            }
            else
            {
               SendResponse(response, HttpStatusCode.NotFound, new
               {
                   title = "Ресурс не найден",
                   description = "Возможно передан некорректный идентификатор запрашиваемого ресурса или ресурс был удален."
               });
            }
        }

        private void ProcessPostRequest(HttpListenerRequest request, HttpListenerResponse response)
        {
            // Each early exit below resets the busy flag itself; once waiting starts, the finally
            // block resets it.
            _isBusy = true;
            
            string body;
            string code;
            string markingCode;
            
            // Извлекаем тело запроса
            try
            {
                // Reads the body using the request's declared content encoding.
                using var reader = new StreamReader(request.InputStream, request.ContentEncoding);
                body = reader.ReadToEnd();
            }
            catch (Exception ex)
            {
                _isBusy = false;
                Logger.Error(ex, "Не удалось прочитать тело запроса.");
                SendResponse(response, HttpStatusCode.BadRequest, new {
                    title = "Ошибка ресурса",
                    description = "Ошибка в формате запроса, проверьте правильность передаваемой информации."
                });
                return;
            }

            if (string.IsNullOrWhiteSpace(body))
            {
                _isBusy = false;
                Logger.Error("Тело запроса пустое.");
                SendResponse(response, HttpStatusCode.BadRequest, new {
                    title = "Ошибка ресурса",
                    description = "Тело запроса пустое, для этой операции данные обязательны."
                });
                return;
            }
            
            // Парсим JSON
            try
            {
                // Bodies that fail to parse, or whose code member can't be cast to string, are
                // answered with 422. A missing code yields null, which the next check rejects.
                dynamic obj = JsonConvert.DeserializeObject<dynamic>(body);
                code = (string)obj.code;
            }
            catch (Exception)
            {
                _isBusy = false;

                SendResponse(response, (HttpStatusCode)422, new {
                    title  = "Ошибка валидации",
                    description = "Тело запроса не является корректным JSON."
                });
                
                return;
            }

            if (string.IsNullOrWhiteSpace(code))
            {
                _isBusy = false;
                
                SendResponse(response, (HttpStatusCode)422, new {
                    title  = "Ошибка валидации",
                    description = "Поле 'code' отсутствует или пустое."
                });
                
                return;
            }
            
            // Проверка поля code на соответствие формату Base64
             try
             {
                // The code must be valid Base64, and its bytes are read as UTF-8: "QUJD" becomes
                // "ABC". Invalid UTF-8 sequences don't throw; they become replacement characters.
                var codeBytes = Convert.FromBase64String(code);
                
                markingCode = Encoding.UTF8.GetString(codeBytes);
             }
             catch (FormatException)
             {
                 _isBusy = false;
                 SendResponse(response, (HttpStatusCode)422, new {
                     title  = "Ошибка валидации",
                     description = "Код маркировки не в формате Base64."
                 });
                 return;
             }

            Logger.Info("Принят запрос для проверки кода маркировки {Code}.", markingCode);
             
            // Создём ожидающую задачу на публикацию сообщений
            _pendingTask.Value = new TaskCompletionSource<SyririoKassaMarkingCodeReceiverResponseMessage>();
            
            // Публикуем сообщение на проверку кода маркировки
            Publish(new ComDeviceRecievedMessage(this, markingCode));

            // Ожидание ответа по маркировке в рамках таймаута (15 сек)
            
            try
            {
                  // Races the response task against a 15000 ms delay, and .Result blocks this
                  // thread until one of them finishes. When the response wins, cancelling the
                  // token stops the delay's timer.
                  var timeout = 15000;
                  using var cts = new CancellationTokenSource(timeout);
                  var completed = Task.WhenAny(_pendingTask.Value.Task, Task.Delay(timeout, cts.Token)).Result;
                  cts.Cancel();

                  // WhenAny returns whichever task finished first: the pending task means a
                  // response arrived, and the delay means 15 seconds passed.
                  if (completed == _pendingTask.Value.Task)
                  {
                      var result = _pendingTask.Value.Task.Result;

                      // An error description takes precedence, so a response carrying both an
                      // error and a result is answered with 400.
                      if (!string.IsNullOrEmpty(result.ErrorDescription))
                      {
                          Logger.Warn("Проверка не пройдена: {Err}", result.ErrorDescription);
                          
                          SendResponse(response, HttpStatusCode.BadRequest, new {
                              title = "Ошибка ресурса",
                              description = result.ErrorDescription
                          });
                      }
                      else if (!string.IsNullOrEmpty(result.Result))
                      {
                          Logger.Info("Код проверен успешно. Результат: {Res}", result.Result);
                          
                          string base64EncodedMarkingCode = string.Empty;
                          
                          // A result that already parses as Base64 is sent unchanged; otherwise it
                          // goes through Base64Converter.Convert. A raw value that happens to be
                          // valid Base64, such as "ABCD", is therefore sent as it is.
                          try
                          {
                              Convert.FromBase64String(result.Result);
                              
                              base64EncodedMarkingCode = result.Result;
                          }
                          catch (FormatException)
                          {
                              base64EncodedMarkingCode = Base64Converter.Convert(result.Result);
                          }
                          
                          SendResponse(response, HttpStatusCode.OK, new { code = base64EncodedMarkingCode });
                      }
                      else
                      {
                          SendResponse(response, HttpStatusCode.BadGateway, new {
                              title = "unknown_response",
                              description = "Validation service returned empty result and no error"
                          });
                      }
                  }
                  else
                  {
                      Logger.Error("Тайм-аут ожидания ответа проверки маркировки (15 сек).");
                      
                      SendResponse(response, HttpStatusCode.GatewayTimeout, new {
                          title = "Тайм-аут шлюза",
                          description = "Сервер, обрабатывающий ваш запрос, не ответил вовремя"
                      });
                  }
                  
                  return;
            }
            catch (OperationCanceledException)
            {
                Logger.Error("Операция отменена по тайм-ауту.");
                
                SendResponse(response, HttpStatusCode.GatewayTimeout, new {
                    title = "Тайм-аут шлюза",
                    description = "Сервер, обрабатывающий ваш запрос, не ответил вовремя"
                });
                
                return;
            }
            catch (Exception ex)
            { 
                Logger.Error(ex, "Критическая ошибка при обработке ответа.");
                
                SendResponse(response, HttpStatusCode.InternalServerError, new {
                    title = "Неизвестная ошибка",
                    description = "Обратитесь в службу поддержки. Описание: " + ex.Message
                });
                
                return;
            }
            finally
            {
                // Runs after every outcome of the wait. It frees the receiver and cancels the
                // pending source, so a response that arrives later can't complete it and is logged
                // by OnCheckResultMessage instead.
                _isBusy = false;
                _pendingTask.Value.TrySetCanceled();
                
                Logger.Debug("Ресурс освобождён.");
            }
        }
        
        /// <summary>
        /// Ожидание ответа на запрос. Ответ публикуется в контексте выполнения проверки, начатой
        /// публикацией кода (синхронно или из её задач), и значение переходит туда вместе с этим
        /// контекстом: ответ другой проверки (скана или запроса, чьё время вышло) этому запросу не достаётся
        /// </summary>
        private readonly AsyncLocal<TaskCompletionSource<SyririoKassaMarkingCodeReceiverResponseMessage>> _pendingTask = new AsyncLocal<TaskCompletionSource<SyririoKassaMarkingCodeReceiverResponseMessage>>();

        /// <summary>
        /// Called by the hub for each response message and completes the pending source seen in the
        /// current execution context. If there is no source, or it was already completed or
        /// cancelled, the message is dropped with a warning.
        /// </summary>
        private void OnCheckResultMessage(SyririoKassaMarkingCodeReceiverResponseMessage message)
        {
            if (_pendingTask.Value == null || !_pendingTask.Value.TrySetResult(message))
            {
                Logger.Warn("Пришёл ответ, но нет ожидающего запроса. Возможно, тайм-аут или повторный ответ.");
            }
        }

        /// <summary>
        /// ProcessPostRequest calls this after setting _pendingTask, so the check started by the
        /// message runs with that value in its context.
        /// </summary>
        internal static void Publish(ComDeviceRecievedMessage message)
        {
            App.MessageHub.Publish(message);
        }

        private static void SendResponse(HttpListenerResponse response, HttpStatusCode statusCode, object payload)
        {
            // Content-Length comes from the UTF-8 byte count, not the string length, which differs
            // for Cyrillic text. Close ends the response, so it comes last.
            response.StatusCode = (int)statusCode;
            response.ContentType = "application/json; charset=utf-8";
            var json    = JsonConvert.SerializeObject(payload);
            var buffer  = Encoding.UTF8.GetBytes(json);
            response.ContentLength64 = buffer.Length;
            response.OutputStream.Write(buffer, 0, buffer.Length);
            response.Close();
        }
    }
}
