using System.Threading;
using System.Collections.Generic;

namespace QuaneVo.Api.Common {
    public static class SuspendThread {

		/// <summary>
		/// A plain Dictionary guarded by a lock on itself. Unsuspend resumes every thread at once, not just
		/// one.
		/// </summary>
		private static Dictionary<int, bool> suspendedThreads = new Dictionary<int, bool>();

		public static void Suspend(int threadId) {
			lock (suspendedThreads) {
				if (!suspendedThreads.ContainsKey(threadId)) {
					suspendedThreads.Add(threadId, true);
				}
			}
		}

		public static void Unsuspend() {
			lock (suspendedThreads) {
				suspendedThreads.Clear();
			}
		}

		public static bool IsSuspended {
			get {
				// Suspension only takes effect inside the scheduler service; elsewhere this is
				// always false.
				lock (suspendedThreads) {
					return PageInfo.IsSchedulerService && suspendedThreads.ContainsKey(Thread.CurrentThread.ManagedThreadId);
				}
			}
		}
		public static void WaitUntilUnsuspended() {
			while(IsSuspended) { 
				Thread.Sleep(2000);
			}
		}
		   
	}
}
