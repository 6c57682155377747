/*
 * Tests the completion events of WebClientEx. DownloadFilesAsync, copying two local files, is
 * expected to report its end once on the caller's SynchronizationContext. A failing
 * DownloadFileAsync is expected to report once with the caller's token. QueueContext queues posted
 * callbacks so that the test thread runs them itself, as a user interface loop would.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Threading;
using LorsaRa.Common;
using Xunit;

namespace BuildingDesign.Tests.Common
{
	public class WebClientExTests
	{
		/// <summary>
		/// A context whose posted work runs when the test takes it, as on a user interface thread.
		/// </summary>
		sealed class QueueContext : SynchronizationContext
		{
			public BlockingCollection<(SendOrPostCallback Callback, object State)> Posted { get; } = new();

			/// <summary>
			/// Post only queues the callback; nothing runs until the test takes it from Posted.
			/// </summary>
			public override void Post(SendOrPostCallback d, object state) => Posted.Add((d, state));
		}

		[Fact]
		public void DownloadFilesAsyncTellsTheEndOnceOnTheCallersContext()
		{
			string folder = Directory.CreateTempSubdirectory().FullName;
			var previous = SynchronizationContext.Current;
			try
			{
				File.WriteAllText(Path.Combine(folder, "a"), "first");
				File.WriteAllText(Path.Combine(folder, "b"), "second");
				var context = new QueueContext();
				var completions = new ConcurrentQueue<(AsyncCompletedEventArgs Args, bool OnContext)>();
				using var client = new WebClientEx();
				// The handler records whether it runs with the queue context current. That holds
				// only for callbacks the test pumps itself.
				client.DownloadFileCompleted += (s, e) => completions.Enqueue((e, SynchronizationContext.Current == context));

				// The context is current when the download starts, and the completion check
				// expects the end to be told on it.
				SynchronizationContext.SetSynchronizationContext(context);
				client.DownloadFilesAsync(new[] { new Uri(Path.Combine(folder, "a")), new Uri(Path.Combine(folder, "b")) },
					new List<string> { Path.Combine(folder, "a.copy"), Path.Combine(folder, "b.copy") }, 2);
				// Runs posted callbacks until a completion arrives, or until 10 s pass with no
				// post. Assert.Single then checks that there was exactly one completion.
				while (completions.IsEmpty && context.Posted.TryTake(out var posted, TimeSpan.FromSeconds(10)))
					posted.Callback(posted.State);

				var completion = Assert.Single(completions);
				Assert.True(completion.OnContext);
				Assert.Null(completion.Args.Error);
				Assert.Equal("first", File.ReadAllText(Path.Combine(folder, "a.copy")));
				Assert.Equal("second", File.ReadAllText(Path.Combine(folder, "b.copy")));
			}
			finally
			{
				SynchronizationContext.SetSynchronizationContext(previous);
				// Deleting the folder also removes the copies.
				Directory.Delete(folder, true);
			}
		}

		[Fact]
		public void DownloadFileAsyncTellsItsFailureOnceWithTheCallersToken()
		{
			string folder = Directory.CreateTempSubdirectory().FullName;
			var previous = SynchronizationContext.Current;
			try
			{
				// No context: the end is told on the thread pool, while the test waits for it.
				SynchronizationContext.SetSynchronizationContext(null);
				var completions = new BlockingCollection<AsyncCompletedEventArgs>();
				using var client = new WebClientEx();
				client.DownloadFileCompleted += (s, e) => completions.Add(e);

				// The source file was never written, so the download must fail with a
				// WebException.
				client.DownloadFileAsync(new Uri(Path.Combine(folder, "missing")), Path.Combine(folder, "copy"), 3, "token");

				Assert.True(completions.TryTake(out var completion, TimeSpan.FromSeconds(10)));
				Assert.Equal("token", completion.UserState);
				Assert.IsAssignableFrom<System.Net.WebException>(completion.Error);
				Assert.False(completion.Cancelled);
				// Waiting 200 ms for a second completion checks that the end is told only once.
				Assert.False(completions.TryTake(out _, TimeSpan.FromMilliseconds(200)));
			}
			finally
			{
				SynchronizationContext.SetSynchronizationContext(previous);
				Directory.Delete(folder, true);
			}
		}
	}
}
