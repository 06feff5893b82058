/*
 * Sends one request and waits for a reply of type T that passes an optional validator, retrying
 * after timeouts and other failures. The caller supplies how to attach and detach the handler on
 * the session's event, so the class serves any reply type, and the handler stays attached only
 * while NextAsync runs. The accepted reply lands in ResponseCommand.
 */
using Syrivan.BradeFen.Command;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Syrivan.BradeFen.Process
{
    public class RequestResponseProcess<T> : MeshProcess
    {
        public const int DefaultRetryCount = 3;
        public const int DefaultResponseTimeout = 500;

        public int RetryCount { get; set; }
        public int ResponseTimeout { get; set; }
        public MeshCommand RequestCommand { get; }
        public T ResponseCommand { get; private set; }

        public MeshSession Session { get; }
        public Func<T, bool> ResponseValidator { get; }
        private Action<MeshSession, ResponseReceivedEventHandler<T>> SubscribeAction { get; }
        private Action<MeshSession, ResponseReceivedEventHandler<T>> UnsubscribeAction { get; }

        public RequestResponseProcess(MeshSession session, MeshCommand requestCommand, Action<MeshSession, ResponseReceivedEventHandler<T>> subscribeAction, Action<MeshSession, ResponseReceivedEventHandler<T>> unsubscribeAction, Func<T, bool> responseValidator = null, int retryCount = DefaultRetryCount, int responseTimeout = DefaultResponseTimeout)
        {
            Session = session;
            RequestCommand = requestCommand;
            SubscribeAction = subscribeAction;
            UnsubscribeAction = unsubscribeAction;
            ResponseValidator = responseValidator;
            RetryCount = retryCount;
            ResponseTimeout = responseTimeout;
        }

        public override void Dispose()
        {
        }

        /// <summary>
        /// A single step: returns false once a reply is stored and throws if the last attempt
        /// fails. With RetryCount 0 or less nothing is sent and ResponseCommand keeps its default.
        /// </summary>
        public override async Task<bool> NextAsync(CancellationToken cancellationToken = default)
        {
            TaskCompletionSource<T> responseTcs = new TaskCompletionSource<T>();
            // The local function captures the variable responseTcs, not its value, so it completes
            // whichever source the current attempt created.
            void responseEventHandler(object sender, ResponseReceivedEventArgs<T> e)
            {
                // A null validator accepts every reply; a rejected reply is ignored and the
                // attempt can still time out.
                if (ResponseValidator == null || (ResponseValidator?.Invoke(e.Command) ?? false))
                {
                    responseTcs.TrySetResult(e.Command);
                }
            }
            // Register response event.
            SubscribeAction.Invoke(Session, responseEventHandler);
            try
            {
                int retryCount = 0;
                // With the default of 3, attempts 0, 1 and 2 run; a failure on attempt 2 is
                // rethrown, while earlier ones lead to another send.
                while (retryCount < RetryCount)
                {
                    responseTcs = new TaskCompletionSource<T>();
                    cancellationToken.Register(() => responseTcs.TrySetCanceled());
                    try
                    {
                        await Session.SendCommandAsync(RequestCommand, cancellationToken);
                        await Task.WhenAny(responseTcs.Task, Task.Delay(ResponseTimeout, cancellationToken));
                        if (!responseTcs.Task.IsCompleted)
                        {
                            throw new TimeoutException();
                        }
                        else
                        {
                            ResponseCommand = await responseTcs.Task;
                            break;
                        }
                    }
                    catch (TaskCanceledException e)
                    {
                        // Cancellation seen through the response source ends the loop at once
                        // instead of retrying.
                        throw e;
                    }
                    catch (Exception e)
                    {
                        if (retryCount == RetryCount - 1)
                        {
                            throw e;
                        }
                    }
                    retryCount++;
                }
            }
            finally
            {
                // Unregister response event.
                UnsubscribeAction.Invoke(Session, responseEventHandler);
            }

            return false;
        }
    }
}
