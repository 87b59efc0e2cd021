using System;
using System.Linq;
using System.Threading;
using WebSupergoo.TaskGarden;

namespace Example
{
	public interface ICalculator
	{
		int Square(int x);
		int Halve(int x, out int remainder);
		int Fail(int x);
		string SquareSlowly(int x);
	}

	/// <summary>
	///  The object run in the Instance or Pool; each one numbers itself as it is made.
	/// </summary>
	public sealed class Calculator: ICalculator
	{
		private static int sMade;
		private readonly int _number = Interlocked.Increment(ref sMade);

		public int Square(int x) { return x * x; }
		public int Halve(int x, out int remainder) { remainder = x % 2; return x / 2; }
		public int Fail(int x) { throw new InvalidOperationException("Fail was asked for " + x); }
		public string SquareSlowly(int x)
		{
			Thread.Sleep(200);
			return string.Format("{0} squared is {1}, answered by instance {2} in process {3}",
				x, x * x, _number, System.Diagnostics.Process.GetCurrentProcess().Id);
		}
	}

	/// <summary>
	///  Usage: Example RunIn number... (RunIn is NewProcess or CurrentProcess).
	/// </summary>
	internal static class Program
	{
		private static int Main(string[] args)
		{
			if(args.Length < 2)
			{
				Console.WriteLine("Usage: Example NewProcess|CurrentProcess number...");
				return 2;
			}
			InstanceStartInfo info = new InstanceStartInfo();
			info.RunIn = (RunIn) Enum.Parse(typeof(RunIn), args[0]);
			int[] numbers = args.Skip(1).Select(int.Parse).ToArray();
			try
			{
				using(Instance<ICalculator> instance = Instance<ICalculator>.Create<Calculator>(info))
				{
					foreach(int x in numbers)
					{
						Console.WriteLine("Square({0}) = {1}", x, instance.Target.Square(x));
						int remainder;
						int half = instance.Target.Halve(x, out remainder);
						Console.WriteLine("Halve({0}) = {1}, remainder {2}", x, half, remainder);
						try
						{
							instance.Target.Fail(x);
						}
						catch(Exception e)
						{
							Console.WriteLine("Fail({0}) threw {1}: {2}", x, e.GetType().Name, e.InnerException.Message);
						}
					}
				}
				using(Pool<ICalculator> pool = Pool<ICalculator>.Create<Calculator>(info, 2))
				{
					pool.AutoRetryCount = 1;
					string[] answers = new string[numbers.Length];
					Thread[] threads = numbers.Select((x, i) => new Thread(() => answers[i] = pool.Target.SquareSlowly(x))).ToArray();
					foreach(Thread thread in threads)
						thread.Start();
					foreach(Thread thread in threads)
						thread.Join();
					foreach(string answer in answers)
						Console.WriteLine("Pool: " + answer);
				}
				return 0;
			}
			catch(Exception e)
			{
				Console.WriteLine("{0}: {1}", e.GetType().Name, e.Message);
				return 1;
			}
		}
	}
}
