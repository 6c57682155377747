/*
 * Tests the computation classes by running delegates on the default task scheduler and waiting up
 * to ten seconds for the ComputationCompleted event, whose arguments carry either the result or,
 * after a throw, the exception with Canceled set. It also checks that ComputationState counts
 * progress from parallel calls and keeps the first exception, and that a MultiComputation runs its
 * parts in order and stops after the first one that reports failure.
 */
using System;
using System.Threading.Tasks;
using LorsaRa.Common.Computations;
using Xunit;

namespace BuildingDesign.Tests.Common
{
	public class ComputationTests
	{
		static Computation Create(Computation.RunFunctionDelegate run) => new Computation(TaskScheduler.Default, TaskScheduler.Default, run);

		static ComputationCompletedEventArgs Run(IComputation computation)
		{
			var completed = new TaskCompletionSource<ComputationCompletedEventArgs>();
			// The handler is attached before ComputeAsync is called, so a completion raised at
			// once is not missed; TrySetResult ignores any later event.
			computation.ComputationCompleted += (s, e) => completed.TrySetResult(e);
			computation.ComputeAsync(null);
			Assert.True(completed.Task.Wait(TimeSpan.FromSeconds(10)));
			return completed.Task.Result;
		}

		[Fact]
		public void CompletesWithTheResultOfItsRun()
		{
			var e = Run(Create(argument => new ComputationResult(true, 42)));

			Assert.False(e.Canceled);
			Assert.Equal(42, e.Result);
		}

		[Fact]
		public void FailedRunCompletesAsCancelledWithTheException()
		{
			var e = Run(Create(argument => throw new InvalidOperationException("broken")));

			Assert.True(e.Canceled);
			Assert.IsType<InvalidOperationException>(e.Result);
		}

		[Fact]
		public void StateCountsStepsAndKeepsTheFirstException()
		{
			var state = new ComputationState { StepsTotal = 4 };
			Parallel.For(0, 3, i => state.IncrementProgress());
			var first = new Exception("first");
			state.Cancel(first);
			state.Cancel(new Exception("second"));

			// Three of four steps, counted from parallel threads, give 75.0 percent.
			Assert.Equal(75.0, state.Progress);
			Assert.True(state.CancelationPending);
			Assert.Same(first, state.Exception);
		}

		[Fact]
		public void MultiComputationRunsInOrderAndStopsAtTheFirstFailure()
		{
			var order = new System.Collections.Concurrent.ConcurrentQueue<int>();
			var multi = new MultiComputation(new IComputation[]
			{
				Create(a => { order.Enqueue(1); return new ComputationResult(true); }),
				Create(a => { order.Enqueue(2); return new ComputationResult(false, "stopped"); }),
				Create(a => { order.Enqueue(3); return new ComputationResult(true); }),
			});

			var e = Run(multi);

			Assert.Equal(new[] { 1, 2 }, order.ToArray());
			// The failed second part's result, "stopped", is expected to become the result of the
			// whole.
			Assert.True(e.Canceled);
			Assert.Equal("stopped", e.Result);
			// ComputationProgress is expected to be 2, the number of parts that ran; the third
			// never started.
			Assert.Equal(2, multi.ComputationProgress);
		}
	}
}
