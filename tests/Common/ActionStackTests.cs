/*
 * Tests the undo stack by feeding it property changes: each test hands every PropertyChanged event
 * of a model object to AddActionFromEvent, changes values, then calls Undo or Redo and checks both
 * the restored values and the stack's flags and names. Transactions are opened in using blocks, so
 * disposing them closes them. The tests expect nested transactions, and changes added to the last
 * action, to undo as one step, and a discarded transaction to roll back and leave no step.
 */
using LorsaRa.Common.Actions;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Events;
using Xunit;

namespace BuildingDesign.Tests.Common
{
	public class ActionStackTests
	{
		class Wall : NotifyPropertyChange
		{
			/// <summary>
			/// The starting height, 2.5, is the value each test expects back after undoing.
			/// </summary>
			double _height = 2.5;

			public double Height
			{
				get => _height;
				set => SetValue(nameof(Height), _height != value, value, ref _height);
			}
		}

		static readonly DynamicProperty Width = DynamicProperty.Register("Tests.ActionStack.Width", 1.0, false);

		/// <summary>
		/// Pairs a stack of capacity 25 with a wall whose every PropertyChanged event goes to the
		/// stack, so each setter call that raises the event is recorded as an action.
		/// </summary>
		static (ActionStack, Wall) Recorded()
		{
			var stack = new ActionStack(25);
			var wall = new Wall();
			wall.PropertyChanged += (s, e) => stack.AddActionFromEvent(s, e);
			return (stack, wall);
		}

		[Fact]
		public void UndoesAndRedoesARecordedChange()
		{
			var (stack, wall) = Recorded();
			wall.Height = 3.0;

			// Undo is expected to return true when it took a step back, here restoring 2.5 from
			// 3.0.
			Assert.True(stack.Undo());
			Assert.Equal(2.5, wall.Height);
			// The single change was the only action, so nothing is left to undo.
			Assert.False(stack.CanUndo);
			Assert.True(stack.Redo());
			Assert.Equal(3.0, wall.Height);
		}

		[Fact]
		public void UndoesADynamicPropertyChange()
		{
			var stack = new ActionStack(25);
			var item = new DynamicProperties();
			item.PropertyChanged += (s, e) => stack.AddActionFromEvent(s, e);
			item.SetValue(Width, 4.0);

			// The change from the registered default 1.0 to 4.0 is the only recorded action, so
			// undo should restore 1.0.
			stack.Undo();

			Assert.Equal(1.0, item.Value<double>(Width));
		}

		[Fact]
		public void NewChangeAfterUndoDropsRedo()
		{
			var (stack, wall) = Recorded();
			wall.Height = 3.0;
			stack.Undo();
			wall.Height = 4.0;

			// Recording 4.0 after the undo is expected to drop the undone change to 3.0 from the
			// redo side.
			Assert.False(stack.CanRedo);
		}

		[Fact]
		public void TransactionIsUndoneAsOneStep()
		{
			var (stack, wall) = Recorded();
			using (stack.BeginTransaction("Raise"))
			{
				wall.Height = 3.0;
				// The inner transaction is expected to fold into Raise rather than become a step
				// of its own.
				using (stack.BeginTransaction("Inner"))
				{
					wall.Height = 4.0;
				}
				// Disposing the inner transaction leaves the outer one open.
				Assert.True(stack.IsTransactionInProgress);
			}

			// The one step keeps the outer name, and a single undo goes from 4.0 straight back to
			// 2.5.
			Assert.Equal("Raise", stack.CurrentUndoActionName);
			stack.Undo();
			Assert.Equal(2.5, wall.Height);
			Assert.False(stack.CanUndo);
		}

		[Fact]
		public void DiscardedTransactionRollsBackAndLeavesNoStep()
		{
			var (stack, wall) = Recorded();
			var transaction = stack.BeginTransaction("Wizard");
			wall.Height = 3.0;
			// Discard, not Dispose, ends this transaction; the height is expected back at 2.5 with
			// no transaction open and no step recorded.
			transaction.Discard();

			Assert.Equal(2.5, wall.Height);
			Assert.False(stack.IsTransactionInProgress);
			Assert.False(stack.CanUndo);
		}

		[Fact]
		public void LastActionTakesInLaterChanges()
		{
			var (stack, wall) = Recorded();
			using (stack.BeginTransaction("Move"))
			{
				wall.Height = 3.0;
			}
			// Changes in this transaction are expected to join the Move step, so one undo takes
			// 4.0 straight back to 2.5.
			using (stack.BeginTransactionFromLastAction())
			{
				wall.Height = 4.0;
			}

			stack.Undo();
			Assert.Equal(2.5, wall.Height);
		}

		[Fact]
		public void SuppressedAndSkippedChangesAreNotRecorded()
		{
			var (stack, wall) = Recorded();
			using (stack.Suppress())
			{
				wall.Height = 3.0;
			}
			// The predicate gets the property name; returning true for Height keeps the change to
			// 4.0 out of the stack, just as Suppress kept out the change to 3.0.
			stack.SkipPropertyChangePredicate = name => name == nameof(Wall.Height);
			wall.Height = 4.0;

			Assert.False(stack.CanUndo);
		}

		[Fact]
		public void KeepsOnlyItsCapacity()
		{
			var stack = new ActionStack(2);
			for (int i = 0; i < 3; i++)
			{
				stack.Add(new EmptyAction("Step " + i));
			}

			// With capacity 2, three adds leave only the two newest, listed newest first; Step 0
			// is dropped.
			Assert.Equal(new[] { "Step 2", "Step 1" }, System.Linq.Enumerable.Select(stack.UndoActions, a => a.Name));
		}
	}
}
