using System;
using System.Threading;

namespace ObtaTixLib
{
	/// <summary>
	/// Work that runs on a worker thread and reports its stages to one listener.
	/// </summary>
	public abstract class AsynchProcess
	{
		private IAsynchListener listener = new AsynchListenerAdapter();
		private Exception exception;
		private bool cancelled;
		private bool finished;
		private object sync = new object();
		private ManualResetEvent cancelTold = new ManualResetEvent(false);

		public void assignListener(IAsynchListener l)
		{
			listener = l;
		}

		/// <summary>
		/// Tells the listener that the process starts, then runs it on a worker thread and returns
		/// at once.
		/// </summary>
		public void InitiateProcess()
		{
			listener.ProcessInitiated(this);
			new Thread(run).Start();
		}

		public void DoInitiateProcess()
		{
			InitiateProcess();
		}

		private void run()
		{
			try
			{
				Process();
			}
			catch (Exception e)
			{
				exception = e;
			}
			lock (sync)
			{
				finished = true;
			}
			if (cancelled)
			{
				cancelTold.WaitOne();
				listener.Cancelled(this, false);
				return;
			}
			// Complete comes before the result is handed on, so that a request which the result's
			// handler starts finds the listener's effects of this one undone.
			if (exception == null)
			{
				listener.Complete(this);
				try
				{
					Deliver();
				}
				catch (Exception e)
				{
					exception = e;
				}
			}
			if (exception != null)
			{
				listener.Exception(this);
			}
		}

		/// <summary>
		/// Cancels a process that has not ended yet: the listener hears CancelInitiated at once and
		/// Cancelled when the worker ends.
		/// </summary>
		public void InitiateCancel()
		{
			lock (sync)
			{
				if (finished || cancelled)
				{
					return;
				}
				cancelled = true;
			}
			listener.CancelInitiated(this, true);
			cancelTold.Set();
			Abort();
		}

		public bool IsCancelledProcess()
		{
			return cancelled;
		}

		public Exception getException()
		{
			return exception;
		}

		/// <summary>
		/// The work itself, run on the worker thread.
		/// </summary>
		protected abstract void Process();

		/// <summary>
		/// Hands the result of the work on, on the worker thread, after Complete.
		/// </summary>
		protected abstract void Deliver();

		/// <summary>
		/// Stops the work of a cancelled process.
		/// </summary>
		protected abstract void Abort();
	}
}
