/*
 * Buffers asynchronous work items in a bounded channel: producers call
 * QueueBackgroundWorkItemAsync, a consumer calls DequeueAsync and runs each delegate with its own
 * token.
 */
using System.Threading.Channels;
using System;
using System.Threading.Tasks;
using System.Threading;

namespace Application.Interfaces
{
    public class BackgroundTaskQueue : IBackgroundTaskQueue
    {
        private readonly Channel<Func<CancellationToken, ValueTask>> _queue;

        public BackgroundTaskQueue(int capacity)
        {
            // With FullMode Wait, a producer awaits at WriteAsync while capacity items are pending
            // instead of dropping one; a capacity below 1 makes the options constructor throw.
            var options = new BoundedChannelOptions(capacity)
            {
                FullMode = BoundedChannelFullMode.Wait
            };
            _queue = Channel.CreateBounded<Func<CancellationToken, ValueTask>>(options);
        }

        public async ValueTask QueueBackgroundWorkItemAsync(Func<CancellationToken, ValueTask> workItem)
        {
            if (workItem == null)
            {
                throw new ArgumentNullException(nameof(workItem));
            }
            await _queue.Writer.WriteAsync(workItem);
        }

        public async ValueTask<Func<CancellationToken, ValueTask>> DequeueAsync(CancellationToken cancellationToken)
        {
            // Waits until an item exists; cancelling the token ends the wait with an
            // OperationCanceledException.
            var workItem = await _queue.Reader.ReadAsync(cancellationToken);
            return workItem;
        }
    }
}
