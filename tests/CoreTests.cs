/*
 * Checks the pieces worker processes rely on: lookup of types and methods by serialized name,
 * round trips of requests and start settings through the loose binary formatter, the numbering of
 * pending tickets, and the worker's first exchange over a pair of streams.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using WebSupergoo.TaskGarden;
using WebSupergoo.TaskGarden.Core;
using Xunit;

namespace Tests
{
	public interface IOverloads
	{
		int Call(int x);
		int Call(string x);
		int Call(int x, out Dictionary<string, int[]> y);
	}

	public class CoreTests
	{
		/// <summary>
		/// Writes the value into memory and reads it back through a second formatter, so the test
		/// sees only what survives as bytes.
		/// </summary>
		static T RoundTrip<T>(T value)
		{
			var stream = new MemoryStream();
			LooseBinder.NewBinaryFormatter().Serialize(stream, value);
			// Without rewinding, Deserialize would start reading at the end of the stream.
			stream.Position = 0;
			return (T)LooseBinder.NewBinaryFormatter().Deserialize(stream);
		}

		[Fact]
		public void QualifiedInfo_FindsTypesAndKeepsOverloadsApart()
		{
			Type type = typeof(Dictionary<string, Calculator>);
			Assert.Equal(type, QualifiedInfo.DeserializedType(QualifiedInfo.Serialize(type)));
			// An unknown type or assembly gives null rather than throwing.
			Assert.Null(QualifiedInfo.DeserializedType("No.Such.Type, NoSuchAssembly"));

			// IOverloads has three methods named Call, so the serialized form must tell them apart
			// by their parameters, including the out Dictionary<string, int[]>.
			foreach (MethodInfo method in typeof(IOverloads).GetMethods())
				Assert.Equal(method, QualifiedInfo.DeserializeMethodInfo(QualifiedInfo.Serialize(method)));

			// The worker turns the server's entry point into a delegate this way.
			MethodInfo serverMain = new RpcWorker.SpawnTarget(RpcServer.ServerMain).Method;
			// CreateDelegate throws if the restored method's signature does not match SpawnTarget,
			// so this mainly proves the match.
			Assert.NotNull(Delegate.CreateDelegate(typeof(RpcWorker.SpawnTarget),
				QualifiedInfo.DeserializeMethodInfo(QualifiedInfo.Serialize(serverMain))));
		}

		[Fact]
		public void RequestAndStartInfo_SurviveTheLooseFormatter()
		{
			var request = RoundTrip(new RpcRequest
			{
				Protocol = RequestProtocol.BeginCall,
				QualifiedMethodName = "method",
				Args = new object[] { 3, "three", null },
				TicketNumber = 42,
			});
			Assert.Equal(RequestProtocol.BeginCall, request.Protocol);
			Assert.Equal("method", request.QualifiedMethodName);
			// The null argument must come back as null in its own slot.
			Assert.Equal(new object[] { 3, "three", null }, request.Args);
			Assert.Equal(42, request.TicketNumber);
			// RequestorProcessHandle was never set, so it stays null after the trip.
			Assert.Null(request.RequestorProcessHandle);

			var info = RoundTrip(new InstanceStartInfo
			{
				RunIn = RunIn.CurrentProcess, UserName = "user", Domain = "domain", Password = "secret",
				LoadUserProfile = true, WorkingDirectory = "dir", LoadingStrategy = LoadingStrategy.LoadBytes,
				Communication = InterProcessCommunication.StandardStreams, KillOnParentExit = true,
				CrashOnStart = true, DeleteContainingFolderOnExit = true, DebugMode = true,
			});
			// All twelve settings are compared as one array, so a failure shows which position
			// differs.
			Assert.Equal(new object[] { RunIn.CurrentProcess, "user", "domain", "secret", true, "dir",
				LoadingStrategy.LoadBytes, InterProcessCommunication.StandardStreams, true, true, true, true },
				new object[] { info.RunIn, info.UserName, info.Domain, info.Password, info.LoadUserProfile,
				info.WorkingDirectory, info.LoadingStrategy, info.Communication, info.KillOnParentExit,
				info.CrashOnStart, info.DeleteContainingFolderOnExit, info.DebugMode });
		}

		[Fact]
		public void TicketMachine_HandsOutDistinctTicketsUntilFull()
		{
			// With MaxValue 2 only two tickets can be held at once; the third NewTicket throws
			// OverflowException until one is removed.
			var machine = new TicketMachine<string> { MaxValue = 2 };
			int first = machine.NewTicket(), second = machine.NewTicket();
			Assert.NotEqual(first, second);
			// A ticket with no value set yet reads as null.
			Assert.Null(machine.Get(first));
			machine.Set(first, "done");
			Assert.Equal("done", machine.Get(first));
			Assert.Throws<OverflowException>(() => machine.NewTicket());

			machine.Remove(first);
			Assert.False(machine.Contains(first));
			Assert.True(machine.Contains(second));
			// Removing first frees a place, so a new ticket is issued, and it does not clash with
			// second, which is still held.
			Assert.NotEqual(second, machine.NewTicket());
		}

		/// <summary>
		/// The worker's first step: read what RpcCaller.Start sends, make the target, answer with
		/// the process id, or with the error when the type cannot be found.
		/// </summary>
		[Theory]
		[InlineData(true)]
		[InlineData(false)]
		public void WorkerSetUp_MakesTheTargetOrReportsWhyNot(bool known)
		{
			// The input is built in the order the worker reads it: loading strategy as an int, the
			// serialized start info, the caller's location, then the target type's name.
			var formatter = LooseBinder.NewBinaryFormatter();
			var input = new MemoryStream();
			var writer = new BinaryWriter(input);
			writer.Write((int)LoadingStrategy.LoadFrom);
			formatter.Serialize(input, new InstanceStartInfo());
			// The caller file does not exist, yet the known case still succeeds.
			writer.Write("file:///no/such/caller.exe");
			writer.Write(known ? QualifiedInfo.Serialize(typeof(Calculator)) : "No.Such.Type, NoSuchAssembly");
			input.Position = 0;
			var output = new MemoryStream();

			// A reply is written to output in both cases, which is why output is rewound and read
			// either way.
			var result = new RpcServer(formatter).SetUpAndCreateObjectInstance(input, output);
			output.Position = 0;
			var reply = (RpcReturnValue)formatter.Deserialize(output);

			if (known)
			{
				Assert.IsType<Calculator>(result.Target);
				Assert.Equal(RpcStatus.Success, reply.Status);
				// The reply carries the worker's process id, which here is the test process
				// because the server runs in-process.
				Assert.Equal(Process.GetCurrentProcess().Id, reply.ReturnValue);
			}
			else
			{
				// On failure SetUpAndCreateObjectInstance returns null, and the error reaches the
				// caller only inside the reply, as a CoreException.
				Assert.Null(result);
				Assert.Equal(RpcStatus.Failed, reply.Status);
				Assert.IsType<CoreException>(reply.Exception);
			}
		}
	}
}
