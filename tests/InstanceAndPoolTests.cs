/*
 * Exercises Instance and Pool with the target hosted in the current process, using Calculator's
 * static counters to see which object answered, how many were made and how many were disposed.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using WebSupergoo.TaskGarden;
using Xunit;

namespace Tests
{
	public class InstanceAndPoolTests
	{
		/// <summary>
		/// Running in the current process lets the tests read Calculator's static counters
		/// directly.
		/// </summary>
		static readonly InstanceStartInfo CurrentProcess = new InstanceStartInfo { RunIn = RunIn.CurrentProcess };

		public InstanceAndPoolTests()
		{
			// Instance and Pool creation is refused without a licence, so each test installs a
			// trial first.
			Licensing.InstallTrial();
		}

		[Fact]
		public void Instance_ReturnsValuesOutParametersAndTheTargetsExceptions()
		{
			// The counters are static and shared across tests, so each test compares against a
			// snapshot rather than zero.
			int disposed = Calculator.Disposed;
			using (var instance = Instance<ICalculator>.Create<Calculator>(CurrentProcess))
			{
				Assert.Null(instance.Timeout);
				Assert.Equal(49, instance.Target.Square(7));
				int half, remainder;
				// Halve(7) gives 3 with remainder 1; Split then checks that two out parameters are
				// both copied back.
				Assert.Equal(3, instance.Target.Halve(7, out remainder));
				Assert.Equal(1, remainder);
				Assert.Equal(7, instance.Target.Split(7, out half, out remainder));
				Assert.Equal(new[] { 3, 1 }, new[] { half, remainder });
				// An exception thrown by the target arrives wrapped in TargetInvocationException,
				// with the original as InnerException.
				var e = Assert.Throws<TargetInvocationException>(() => instance.Target.Fail(1));
				Assert.IsType<InvalidOperationException>(e.InnerException);
			}
			Assert.Equal(disposed + 1, Calculator.Disposed);
		}

		[Fact]
		public void Pool_SpreadsConcurrentCallsOverItsInstancesAndDisposesThem()
		{
			int disposed = Calculator.Disposed;
			// Six threads each call SlowNumber, which sleeps 100 ms and returns the number of the
			// Calculator that answered; with two instances, exactly two distinct numbers must
			// appear.
			var answeredBy = new int[6];
			using (var pool = Pool<ICalculator>.Create<Calculator>(CurrentProcess, 2))
			{
				var threads = Enumerable.Range(0, answeredBy.Length)
					.Select(i => new Thread(() => answeredBy[i] = pool.Target.SlowNumber())).ToList();
				threads.ForEach(t => t.Start());
				threads.ForEach(t => t.Join());
				int half, remainder;
				Assert.Equal(7, pool.Target.Split(7, out half, out remainder));
				Assert.Equal(new[] { 3, 1 }, new[] { half, remainder });
			}
			Assert.Equal(2, answeredBy.Distinct().Count());
			// Disposing the pool disposes both of its instances.
			Assert.Equal(disposed + 2, Calculator.Disposed);
		}

		[Fact]
		public void Pool_RetriesFailedCallsOnFreshInstances()
		{
			using (var pool = Pool<ICalculator>.Create<Calculator>(CurrentProcess, 1))
			{
				Assert.Throws<ArgumentOutOfRangeException>(() => pool.AutoRetryCount = -1);

				// Without retries the target's own exception reaches the caller.
				var e = Assert.Throws<TargetInvocationException>(() => pool.Target.Fail(0));
				Assert.IsType<InvalidOperationException>(e.InnerException);

				pool.AutoRetryCount = 1;
				Calculator.Calls = 0;
				// The answer is first + 1, the value of Made at the reset plus two, so two new
				// Calculators are made between the failing first call and the successful retry.
				int first = Calculator.Made + 1;
				Assert.Equal(first + 1, pool.Target.FailOnFirstCall());

				pool.AutoRetryCount = 2;
				// Two retries make three attempts in all, each on a different Calculator, as the
				// three distinct messages (each the failing object's number) show; the failures
				// come back together in a CollectiveException.
				var all = Assert.Throws<CollectiveException>(() => pool.Target.Fail(0));
				Assert.Equal(3, all.Exceptions.Count);
				Assert.Equal(3, all.Exceptions.Select(x => x.InnerException.Message).Distinct().Count());
			}
		}

		[Fact]
		public void Pool_RetiresIdleInstancesAndRecyclesOldOnes()
		{
			// DebugMode is set only on this pool; the strict pool below shows that without it an
			// IdleTimeLimit of 999 is out of range.
			var debug = new InstanceStartInfo { RunIn = RunIn.CurrentProcess, DebugMode = true };
			using (var pool = Pool<ICalculator>.Create<Calculator>(debug, 1))
			{
				using (var strict = Pool<ICalculator>.Create<Calculator>(CurrentProcess, 1))
					Assert.Throws<ArgumentOutOfRangeException>(() => strict.IdleTimeLimit = 999);

				int first = pool.Target.SlowNumber();
				// Calls made one after another on a one-instance pool reach the same Calculator.
				Assert.Equal(first, pool.Target.SlowNumber());
				Thread.Sleep(50);
				// After 50 ms idle, setting a 10 ms limit retires the instance at once, leaving
				// the pool empty with one idle retirement counted.
				pool.IdleTimeLimit = 10;
				Assert.Equal(0, pool.CountNonNull);
				Assert.Equal(1, pool.Stat.IdleRetireCount);

				pool.IdleTimeLimit = null;
				// Each SlowNumber call takes 100 ms, longer than the 50 ms recycle interval, so
				// consecutive answers come from different Calculators.
				pool.RecycleInterval = 50;
				int second = pool.Target.SlowNumber();
				Assert.NotEqual(first, second);
				Assert.NotEqual(second, pool.Target.SlowNumber());
			}
		}
	}
}
