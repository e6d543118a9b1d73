/*
 * Queues command requests from the ad creative and runs them one at a time. processMRAIDCommand
 * logs a request, appends it under the semaphore, then starts handleMRAIDCommand without waiting
 * for it. Each handling pass takes the head of the queue, builds a command through the factory and
 * runs it. It then tells the JS side the command finished, when both JSInterface and the command
 * ask for that, removes the command and starts the next pass.
 */
using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using DraleRel.shared;

namespace DraleRel.adplay {
	sealed class BidirectionAPIMediator : IDisposable{
		/// <summary>
		/// Count of one, so it acts as a lock over commandList; Dispose sets it to null, which
		/// handling checks for.
		/// </summary>
		private SemaphoreSlim mutex = new SemaphoreSlim(1);
		private List<KeyValuePair<String, Dictionary<String, String>>>commandList = 
										   new List<KeyValuePair<String, Dictionary<String, String>>>();

		private IDiagnosticLog Log;
		public ISDKCommandInterface SDKInterface { get; set; }
		public IJSCommandInterface JSInterface { get; set; }

		public BidirectionAPIMediator(string ns) {
			this.Log = InstanceManager.Environemnt[ns].GetLogger<BidirectionAPIMediator>();
		}

		async public Task processMRAIDCommand(string command, Dictionary<String, String> commandParams) {
			this.Log.Info(String.Format("processMRAIDCommand received: {0} Params:{1}", command, 
				shared.CrossCuttingConcerns.JsonUtils.DictionaryToJson(commandParams, false).Stringify()));
			await registerCommand(new KeyValuePair<String, Dictionary<String, String>>(command, commandParams));
			// Not awaited, so the caller returns once the command is queued, not when it has run.
			handleMRAIDCommand();
		}

		async private Task registerCommand(KeyValuePair<String, Dictionary<String, String>> commandKV) {
			await mutex.WaitAsync();
			commandList.Add(commandKV);
			mutex?.Release();
		}

		async private Task handleMRAIDCommand() {
			if (this.mutex == null) {
				return;
			}
			await mutex.WaitAsync();
			if (this.commandList.Count > 0) {
				// Stays true when the factory returns null, so unknown commands are still reported
				// complete.
				bool isNeedNotifyComplete = true;
				KeyValuePair<String, Dictionary<String, String>> commandKV = this.commandList[0];
				ExceptionDispatchInfo caughtException = null;
				try {
					try {
						
						MRAIDCommand command = MRAIDCommandFactory.createMRAIDCommand(commandKV.Key, commandKV.Value, SDKInterface);
						if (command != null) {
							isNeedNotifyComplete = command.IsNeedNotifyComplete();
							await command.runCommand();
						}

					} catch (AggregateException e) {
						String errorMessages = null;
						foreach (Exception ex in e.InnerExceptions) {
							// Starting from null works because string concatenation treats null as
							// empty; each inner message is followed by a newline.
							errorMessages += ex.Message;
							errorMessages += "\n";
						}
						if (this.JSInterface != null)
						{
							this.Log.Error(String.Format("processMRAIDCommand Error: {0} Params:{1}", commandKV.Key, errorMessages));
						}

					} catch (Exception exception) {
						this.Log.Error(String.Format("processMRAIDCommand Error: {0} Params:{1}", commandKV.Key, exception.Message));
					}
				} catch (Exception exception) {
					caughtException = ExceptionDispatchInfo.Capture(exception);
				}

				if (this.JSInterface != null) {
					this.Log.Info(String.Format("processMRAIDCommand Complete: {0} ", commandKV.Key));
					if (isNeedNotifyComplete) {
					   await this.JSInterface.notifyCommandComplete(commandKV.Key);
					}
				}

				this.commandList.RemoveAt(0);
				//Let JSinterface breath
				this.handleMRAIDCommand();

                caughtException?.Throw();
			}
			mutex?.Release();           
		}

		public void Dispose() {
			this.SDKInterface = null;
			this.JSInterface = null;
			if (this.mutex != null) {
				this.mutex.Dispose();
				this.mutex = null;
			}
		}
	}
}
