using System;

namespace ObtaTixLib
{
	/// <summary>
	/// Told of the stages of an AsynchProcess. ProcessInitiated comes first; then Complete on
	/// success (before the result is handed on), Exception on failure, or CancelInitiated and
	/// later Cancelled on a cancel.
	/// </summary>
	public interface IAsynchListener
	{
		void ProcessInitiated(AsynchProcess p);
		void Complete(AsynchProcess p);
		void Exception(AsynchProcess p);
		void CancelInitiated(AsynchProcess p, bool isSynchronous);
		void Cancelled(AsynchProcess p, bool isSynchronous);
	}

	/// <summary>
	/// A listener that ignores every stage; subclasses override the ones they need.
	/// </summary>
	public class AsynchListenerAdapter : IAsynchListener
	{
		public virtual void ProcessInitiated(AsynchProcess p) {}
		public virtual void Complete(AsynchProcess p) {}
		public virtual void Exception(AsynchProcess p) {}
		public virtual void CancelInitiated(AsynchProcess p, bool isSynchronous) {}
		public virtual void Cancelled(AsynchProcess p, bool isSynchronous) {}
	}
}
