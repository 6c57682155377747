using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using LorsaRa.Common.Events;
using LorsaRa.Math.GeometricAlgebra;
using LorsaRa.Math.LinearAlgebra;

namespace LorsaRa.Modelling.Scene.Animations
{
	/// <summary>
	/// A change that runs over a time.
	/// </summary>
	public interface IAnimation
	{
		/// <summary>
		/// Sets the state reached <paramref name="elapsedMilliseconds"/> after the start; true when
		/// the animation is done.
		/// </summary>
		bool Update(double elapsedMilliseconds);
	}

	/// <summary>
	/// An animation of one object.
	/// </summary>
	public interface IObjectAnimation : IAnimation
	{
		object AnimatedObject { get; }
	}

	public class AnimationDoneArgs : EventArgs
	{
		public AnimationDoneArgs(IAnimation animation)
		{
			Animation = animation;
		}

		public IAnimation Animation { get; }
	}

	/// <summary>
	/// A value going from one value to a target over a time.
	/// </summary>
	public class ValueAnimation<T>
	{
		readonly Func<T, T, double, T> _interpolate;

		public ValueAnimation(T startValue, T targetValue, double durationMilliseconds, Func<T, T, double, T> interpolate)
		{
			StartValue = startValue;
			TargetValue = targetValue;
			Duration = durationMilliseconds;
			_interpolate = interpolate;
		}

		public T StartValue { get; private set; }

		public T TargetValue { get; private set; }

		public double Duration { get; }

		/// <summary>
		/// The value at <paramref name="elapsedMilliseconds"/>, eased in and out.
		/// </summary>
		public T ValueAt(double elapsedMilliseconds)
		{
			if (Duration <= 0.0 || elapsedMilliseconds >= Duration)
			{
				return TargetValue;
			}
			double t = System.Math.Max(0.0, elapsedMilliseconds / Duration);
			t = t * t * (3.0 - 2.0 * t);
			return _interpolate(StartValue, TargetValue, t);
		}

		public void Reset(T startValue, T targetValue)
		{
			StartValue = startValue;
			TargetValue = targetValue;
		}
	}

	/// <summary>
	/// Runs animations: each is updated in turn until it is done. The updates run in the
	/// synchronization context the manager was made in, such as the thread of the user interface.
	/// </summary>
	public class AnimationManager : NotifyPropertyChange, IDisposable
	{
		const int FrameMilliseconds = 16;

		readonly List<(IAnimation Animation, Stopwatch Clock)> _animations = new List<(IAnimation, Stopwatch)>();
		readonly SynchronizationContext _context;
		Timer _timer;
		int _tickPosted;

		public AnimationManager()
		{
			_context = SynchronizationContext.Current;
		}

		public event EventHandler<AnimationDoneArgs> AnimationDone;

		/// <summary>
		/// Raised when an animation is started, so that the views draw again.
		/// </summary>
		public event EventHandler AnimationAdded;

		public bool IsAnimating => _animations.Count > 0;

		public bool HasAnimations() => IsAnimating;

		/// <summary>
		/// Starts <paramref name="animation"/>; an animation of the same object running already is
		/// stopped.
		/// </summary>
		public void AddAnimation(IAnimation animation)
		{
			if (animation is IObjectAnimation objectAnimation)
			{
				_animations.RemoveAll(a => a.Animation is IObjectAnimation other && ReferenceEquals(other.AnimatedObject, objectAnimation.AnimatedObject));
			}
			_animations.Add((animation, Stopwatch.StartNew()));
			_timer ??= new Timer(OnTimer, null, FrameMilliseconds, FrameMilliseconds);
			OnPropertyChanged(nameof(IsAnimating));
			AnimationAdded?.Invoke(this, EventArgs.Empty);
		}

		/// <summary>
		/// The running animation of type T of <paramref name="animatedObject"/>, null when there is none.
		/// </summary>
		public T GetObjectAnimation<T>(object animatedObject)
			where T : class, IObjectAnimation
		{
			return _animations.Select(a => a.Animation).OfType<T>().FirstOrDefault(a => ReferenceEquals(a.AnimatedObject, animatedObject));
		}

		/// <summary>
		/// Stops all animations where they are.
		/// </summary>
		public void StopAndClear()
		{
			_animations.Clear();
			StopTimer();
			OnPropertyChanged(nameof(IsAnimating));
		}

		/// <summary>
		/// Updates the animations; the finished ones are taken out and told by <see cref="AnimationDone"/>.
		/// </summary>
		public void Update()
		{
			foreach (var (animation, clock) in _animations.ToArray())
			{
				if (animation.Update(clock.Elapsed.TotalMilliseconds))
				{
					_animations.RemoveAll(a => ReferenceEquals(a.Animation, animation));
					AnimationDone?.Invoke(this, new AnimationDoneArgs(animation));
				}
			}
			if (_animations.Count == 0)
			{
				StopTimer();
				OnPropertyChanged(nameof(IsAnimating));
			}
		}

		void OnTimer(object state)
		{
			if (_context == null)
			{
				lock (_animations)
				{
					Update();
				}
				return;
			}
			// A frame is posted only when the previous one ran, so frames never queue up.
			if (Interlocked.Exchange(ref _tickPosted, 1) == 0)
			{
				_context.Post(_ =>
				{
					_tickPosted = 0;
					Update();
				}, null);
			}
		}

		void StopTimer()
		{
			_timer?.Dispose();
			_timer = null;
		}

		public void Dispose()
		{
			StopTimer();
		}
	}

	/// <summary>
	/// Interpolation of transformations: the rotation turns along the shortest arc, the scale and
	/// the offset change linearly.
	/// </summary>
	public static class Interpolation
	{
		public static MatrixD3 Interpolate(MatrixD3 from, MatrixD3 to, double t)
		{
			from.Decompose(out Quaternion r0, out Vector3 s0, out Vector3 o0);
			to.Decompose(out Quaternion r1, out Vector3 s1, out Vector3 o1);
			var rotation = Slerp(r0, r1, t);
			var scale = s0 + (s1 - s0) * t;
			var offset = o0 + (o1 - o0) * t;
			return MatrixD3.Scaling(scale) * MatrixD3.Rotation(rotation) * MatrixD3.Translation(offset);
		}

		public static MatrixD2 Interpolate(MatrixD2 from, MatrixD2 to, double t)
		{
			double a0 = System.Math.Atan2(from.M12, from.M11), a1 = System.Math.Atan2(to.M12, to.M11);
			double s0 = System.Math.Sqrt(from.M11 * from.M11 + from.M12 * from.M12), s1 = System.Math.Sqrt(to.M11 * to.M11 + to.M12 * to.M12);
			double da = System.Math.IEEERemainder(a1 - a0, 2.0 * System.Math.PI);
			double angle = a0 + da * t, scale = s0 + (s1 - s0) * t;
			double c = System.Math.Cos(angle) * scale, s = System.Math.Sin(angle) * scale;
			return new MatrixD2(c, s, 0.0, -s, c, 0.0, from.M31 + (to.M31 - from.M31) * t, from.M32 + (to.M32 - from.M32) * t, 1.0);
		}

		public static double Interpolate(double from, double to, double t) => from + (to - from) * t;

		static Quaternion Slerp(Quaternion a, Quaternion b, double t)
		{
			double dot = a.X * b.X + a.Y * b.Y + a.Z * b.Z + a.W * b.W;
			if (dot < 0.0)
			{
				b = new Quaternion(-b.X, -b.Y, -b.Z, -b.W);
				dot = -dot;
			}
			double wa, wb;
			if (dot > 0.9995)
			{
				wa = 1.0 - t;
				wb = t;
			}
			else
			{
				double theta = System.Math.Acos(dot);
				double sin = System.Math.Sin(theta);
				wa = System.Math.Sin((1.0 - t) * theta) / sin;
				wb = System.Math.Sin(t * theta) / sin;
			}
			var q = new Quaternion(wa * a.X + wb * b.X, wa * a.Y + wb * b.Y, wa * a.Z + wb * b.Z, wa * a.W + wb * b.W);
			double norm = System.Math.Sqrt(q.X * q.X + q.Y * q.Y + q.Z * q.Z + q.W * q.W);
			return new Quaternion(q.X / norm, q.Y / norm, q.Z / norm, q.W / norm);
		}
	}
}
