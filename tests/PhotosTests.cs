/*
 * Tests the photo Add and Delete handlers through F.Send, with the session set by F.SignIn. Each
 * test checks the returned photo or result, the Fotos rows, and the file under
 * staticfiles/Fotos/{user id}/{Url}. A null reply means no session, no file or an unknown id,
 * while a failed Result means the main photo was refused. A second class tests BackgroundTaskQueue
 * directly: it is bounded and FIFO, a producer waits while it is full, null items are rejected,
 * and a waiting dequeue ends on cancellation.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Application.Interfaces;
using Domain;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace Tests
{
    public class PhotosTests : BackendTest
    {
        public PhotosTests(BackendFixture fixture) : base(fixture)
        {
        }

        /// <summary>
        /// The path is built from the owner's id and the photo's Url. It is used to check that a
        /// file was written and later removed.
        /// </summary>
        private string PhotoPath(AppUser user, Foto foto) => Path.Combine(F.ContentRoot, "staticfiles", "Fotos", user.Id, foto.Url);

        [Fact]
        public async Task Add_stores_the_photo_and_makes_the_first_one_main()
        {
            var user = Data.User("ana");
            await F.Seed(user);
            F.SignIn("ana");

            // The user has no photos yet, so this one becomes main and the next one does not.
            var first = await F.Send(new Application.Fotos.Add.Command { File = Data.File(new byte[] { 1, 2 }, "uno.png") });
            var second = await F.Send(new Application.Fotos.Add.Command { File = Data.File(new byte[] { 3 }, "dos.png") });

            Assert.True(first.Value.IsMain);
            Assert.False(second.Value.IsMain);
            Assert.Equal(new byte[] { 1, 2 }, File.ReadAllBytes(PhotoPath(user, first.Value)));
            // Sorting by IsMain descending puts the main photo first, so the expected order is
            // first then second.
            var stored = await F.Query(db => db.Fotos.Where(f => f.AppUserId == user.Id).OrderByDescending(f => f.IsMain).ToListAsync());
            Assert.Equal(new[] { first.Value.Id, second.Value.Id }, stored.Select(f => f.Id));
        }

        [Fact]
        public async Task Add_returns_null_without_a_session_or_a_file()
        {
            await F.Seed(Data.User("ana"));

            // Sent before any sign-in, so the handler has no session and returns null.
            var noSession = await F.Send(new Application.Fotos.Add.Command { File = Data.File(new byte[] { 1 }, "uno.png") });
            F.SignIn("ana");
            // A command with no File also returns null.
            var noFile = await F.Send(new Application.Fotos.Add.Command());

            Assert.Null(noSession);
            Assert.Null(noFile);
            // Neither refused call left a row behind.
            Assert.Equal(0, await F.Query(db => db.Fotos.CountAsync()));
        }

        [Fact]
        public async Task Delete_removes_a_photo_and_its_file()
        {
            var user = Data.User("ana");
            await F.Seed(user);
            F.SignIn("ana");
            await F.Send(new Application.Fotos.Add.Command { File = Data.File(new byte[] { 1 }, "uno.png") });
            var second = (await F.Send(new Application.Fotos.Add.Command { File = Data.File(new byte[] { 2 }, "dos.png") })).Value;

            // Deletes the second photo, which is not main.
            var result = await F.Send(new Application.Fotos.Delete.Command { Id = second.Id });

            Assert.True(result.IsSuccess);
            Assert.False(File.Exists(PhotoPath(user, second)));
            // Only the first photo remains, and it is still main.
            Assert.True((await F.Query(db => db.Fotos.SingleAsync())).IsMain);
        }

        [Fact]
        public async Task Delete_refuses_the_main_photo_and_ignores_unknown_ids_or_no_session()
        {
            var user = Data.User("ana");
            await F.Seed(user);
            F.SignIn("ana");
            var main = (await F.Send(new Application.Fotos.Add.Command { File = Data.File(new byte[] { 1 }, "uno.png") })).Value;

            // Deleting the main photo gives a failed Result rather than null, unlike the
            // unknown-id and no-session cases below.
            var mainResult = await F.Send(new Application.Fotos.Delete.Command { Id = main.Id });
            var unknown = await F.Send(new Application.Fotos.Delete.Command { Id = Guid.NewGuid() });
            // Clears the session for the next call.
            F.SignIn(null);
            var noSession = await F.Send(new Application.Fotos.Delete.Command { Id = main.Id });

            Assert.False(mainResult.IsSuccess);
            Assert.Null(unknown);
            Assert.Null(noSession);
            // The refused delete kept both the file and the row.
            Assert.True(File.Exists(PhotoPath(user, main)));
            Assert.Equal(1, await F.Query(db => db.Fotos.CountAsync()));
        }
    }

    public class BackgroundTaskQueueTests
    {
        private static Func<CancellationToken, ValueTask> Item() => _ => ValueTask.CompletedTask;

        [Fact]
        public async Task Items_come_out_in_order_and_a_full_queue_makes_the_producer_wait()
        {
            // Capacity 2: two items fit, and a third has to wait.
            IBackgroundTaskQueue queue = new BackgroundTaskQueue(2);
            var first = Item();
            var second = Item();
            var third = Item();
            await queue.QueueBackgroundWorkItemAsync(first);
            await queue.QueueBackgroundWorkItemAsync(second);

            // AsTask lets the test watch whether the third enqueue has completed.
            var waiting = queue.QueueBackgroundWorkItemAsync(third).AsTask();
            // The 100 ms pause gives a non-waiting enqueue time to finish. Since it stays
            // incomplete, the producer really is blocked.
            await Task.Delay(100);
            Assert.False(waiting.IsCompleted);

            // Taking the first item frees a slot, which lets the waiting enqueue finish. The 5 s
            // bound makes a hang fail the test.
            Assert.Same(first, await queue.DequeueAsync(CancellationToken.None));
            await waiting.WaitAsync(TimeSpan.FromSeconds(5));
            Assert.Same(second, await queue.DequeueAsync(CancellationToken.None));
            // The item that waited is still served after the ones queued before it.
            Assert.Same(third, await queue.DequeueAsync(CancellationToken.None));
        }

        [Fact]
        public async Task A_null_item_is_refused_and_cancellation_ends_a_waiting_dequeue()
        {
            IBackgroundTaskQueue queue = new BackgroundTaskQueue(1);
            using var cancellation = new CancellationTokenSource();

            // A null work item throws ArgumentNullException.
            await Assert.ThrowsAsync<ArgumentNullException>(() => queue.QueueBackgroundWorkItemAsync(null).AsTask());
            // The queue is empty, so this dequeue waits until it is cancelled.
            var dequeue = queue.DequeueAsync(cancellation.Token).AsTask();
            await Task.Delay(100);
            Assert.False(dequeue.IsCompleted);
            cancellation.Cancel();

            // ThrowsAnyAsync also accepts TaskCanceledException, which derives from
            // OperationCanceledException.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => dequeue.WaitAsync(TimeSpan.FromSeconds(5)));
        }
    }
}
