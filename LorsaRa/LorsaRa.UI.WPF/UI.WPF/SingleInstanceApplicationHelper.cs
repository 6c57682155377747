using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using LorsaRa.Common;

namespace LorsaRa.UI.WPF
{
	/// <summary>
	/// Runs an application once a user: a second start hands its arguments to the running
	/// instance, which comes to the front, and ends.
	/// </summary>
	public class SingleInstanceApplicationHelper
	{
		readonly ApplicationBase _application;
		readonly string[] _args;

		public SingleInstanceApplicationHelper(ApplicationBase application, string[] args)
		{
			ValidationHelper.ValidateNonNullArgument(application, nameof(application));
			_application = application;
			_args = args ?? Array.Empty<string>();
		}

		string InstanceName => "LorsaRa." + (ApplicationInfo.Instance.Name ?? "Application") + "." + Environment.UserName;

		public void Run()
		{
			using var mutex = new Mutex(true, InstanceName, out bool createdNew);
			if (!createdNew)
			{
				SendArguments();
				return;
			}
			var cancellation = new CancellationTokenSource();
			Task.Run(() => ListenAsync(cancellation.Token));
			try
			{
				_application.Run();
			}
			finally
			{
				cancellation.Cancel();
			}
		}

		void SendArguments()
		{
			try
			{
				using var client = new NamedPipeClientStream(".", InstanceName, PipeDirection.Out);
				client.Connect(3000);
				using var writer = new StreamWriter(client);
				// A file is sent by its full path, as the running instance has a working folder of its own.
				writer.Write(string.Join("\n", Array.ConvertAll(_args, a => File.Exists(a) ? Path.GetFullPath(a) : a)));
			}
			catch (Exception e)
			{
				ApplicationLog.Instance.AddException(e);
			}
		}

		async Task ListenAsync(CancellationToken cancellationToken)
		{
			while (!cancellationToken.IsCancellationRequested)
			{
				try
				{
					using var server = new NamedPipeServerStream(InstanceName, PipeDirection.In);
					await server.WaitForConnectionAsync(cancellationToken);
					using var reader = new StreamReader(server);
					string text = await reader.ReadToEndAsync(cancellationToken);
					string[] args = string.IsNullOrEmpty(text) ? Array.Empty<string>() : text.Split('\n');
					await _application.Dispatcher.InvokeAsync(() => _application.OnNextInstanceStarted(args));
				}
				catch (OperationCanceledException)
				{
					return;
				}
				catch (Exception e)
				{
					ApplicationLog.Instance.AddException(e);
				}
			}
		}
	}
}
