/*
 * Builds a per-thread tree of named timing nodes and turns the time accumulated in each node into
 * smoothed thread-usage percentages and per-frame milliseconds. Each PerformanceTracker registers
 * itself in a global list on construction and leaves it on Dispose. Its GetInstance finds or
 * creates this tracker's node under whatever node is on top of the current thread's stack, then
 * pushes it, so nesting shapes the tree. The static Update, driven by one shared running
 * stopwatch, counts frames and, once per UpdateFrequency, walks every thread's roots to compute
 * the figures and prune nodes of disposed trackers.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Threading;
namespace BulletEngine.Performance
{
	internal class TrackerInstance
	{
		#region Static and Const

		/// <summary>
		/// A struct, but its fields are references, so every copy of a group shares one root list
		/// and one stack.
		/// </summary>
		public struct TrackerGroup
		{
			public List<TrackerInstance> Roots;
			public Stack<TrackerInstance> Stack;
		}
		static private Hashtable<Thread, TrackerGroup> trackers;
		static public Hashtable<Thread, TrackerGroup> ThreadGroups
		{
			get {
				// Lazy creation: CompareExchange installs the table only if none exists yet, so
				// threads racing here all end up returning the same instance.
				if (trackers == null)
				{
					var procs = Environment.ProcessorCount;
					var table = new Hashtable<Thread, TrackerGroup>(procs, PerformanceTracker.CompareThreads);
					Interlocked.CompareExchange(ref trackers, table, null);
				}
				return trackers;
			}
		}

		static private int updateFrameCount = 0;

		static private TimeSpan lastUpdated;
		public int TotalTime;

		static public TimeSpan UpdateFrequency { get; set; }
		static public void Update(Stopwatch stopwatch)
		{
			// UpdateFrequency defaults to zero, so Update throws until a positive interval has
			// been set.
			if (UpdateFrequency.Ticks <= 0)
				throw new InvalidOperationException("UpdateFrequency cannot be less than or equal to 0.");

			updateFrameCount++;

			TimeSpan now = stopwatch.Elapsed;
			TimeSpan dt = now - lastUpdated;
			// Calls inside the interval only add to the frame count, so frames spanning one
			// reporting window are averaged together.
			if (dt < UpdateFrequency)
				return;

			lastUpdated = now;
			foreach (var group in ThreadGroups)
				UpdateInstances(group.Value.Roots, dt.Ticks, updateFrameCount);

			updateFrameCount = 0;
		}
		static private void UpdateInstances(List<TrackerInstance> instances, long dt, int frames)
		{
			for (int i = 0; i < instances.Count; i++)
			{
				var instance = instances[i];
				if (instance.Tracker.IsDisposed)
				{
					// Removing a disposed tracker's node also drops its whole subtree, and
					// stepping i back keeps the next element from being skipped.
					instances.RemoveAt(i);
					i--;
					continue;
				}
				// Reads and zeroes the accumulated ticks in one atomic step.
				int total = Interlocked.Exchange(ref instance.TotalTime, 0);
				// With a window of 10,000,000 ticks (one second) and 2,500,000 accumulated, usage
				// is 25%; over 60 frames that is 250 ms / 60, about 4.17 ms per frame.
				float percent = ((float)total / dt) * 100f;
				float time = (float)new TimeSpan(total).TotalMilliseconds / frames;

				// Averaging with the previous value halves the weight of older windows on each
				// report.
				instance.ThreadUsage = (instance.ThreadUsage + percent) / 2f;
				instance.ThreadTime = (instance.ThreadTime + time) / 2f;

				UpdateInstances(instance.Children, dt, frames);
			}
		}
		#endregion

		public PerformanceTracker Tracker { get; private set; }
		public List<TrackerInstance> Children { get; private set; }
		public float ThreadUsage { get; private set; }
		public float ThreadTime { get; private set; }
		public TrackerGroup Group { get; set; }
		public TimeSpan StartTime { get; set; }

		public TrackerInstance(PerformanceTracker tracker)
		{
			this.Tracker = tracker;
			Children = new List<TrackerInstance>();
		}
	}
	
	public class PerformanceTracker : IDisposable
	{
		#region Static and Const External
		static private List<PerformanceTracker> trackers;
		/// <summary>
		/// Same lazy, race-settled creation as ThreadGroups; additions and removals lock the list
		/// itself.
		/// </summary>
		static internal List<PerformanceTracker> Trackers
		{
			get {
				if (trackers == null)
				{
					var list = new List<PerformanceTracker>();
					Interlocked.CompareExchange(ref trackers, list, null);
				}
				return trackers;
			}
		}
		static private Stopwatch s_GlobalStopwatch;

		static PerformanceTracker()
		{
			// Started once for the process; drives both the reporting interval in Update and the
			// refresh of AverageDuration.
			s_GlobalStopwatch = new Stopwatch();
			s_GlobalStopwatch.Start();

		}
		#endregion


		Predicate<TrackerInstance> findThis;
		Stopwatch m_Stopwatch;

		Hashtable<Thread, TrackerInstance> activeTrackers;
		TimeSpan averageDuration;
		TimeSpan visibleAverageDuration;
		TimeSpan averageLastAcessed;

		public string Name { get; private set; }

		public TimeSpan AverageDuration { 
			get { 
				TimeSpan now = s_GlobalStopwatch.Elapsed;
				TimeSpan dt = now - averageLastAcessed;
				// Returns a snapshot refreshed at most once per UpdateFrequency, so the displayed
				// value stays steady between reports.
				if (dt > TrackerInstance.UpdateFrequency)
				{
					visibleAverageDuration = averageDuration;
					averageLastAcessed = now;
				}

				return visibleAverageDuration;
			}
		}
		public bool IsDisposed { get; private set; }
		public bool IsStarted { get; private set; }

		public PerformanceTracker(string name)
		{
			this.Name = name;

			int procs = Environment.ProcessorCount;
			activeTrackers = new Hashtable<Thread, TrackerInstance>(procs, CompareThreads);
			findThis = (t) => t.Tracker == this;

			m_Stopwatch = new Stopwatch();
			lock (Trackers)
			{
				Trackers.Add(this);
			}
			IsStarted = false;
		}

		public void Dispose()
		{
			// Repeated calls do nothing; the flag set here is what makes UpdateInstances prune
			// this tracker's nodes.
			if (IsDisposed)
				return;

			lock (Trackers)
			{
				Trackers.Remove(this);
			}

			IsDisposed = true;
		}

		static public void Update()
		{
			TrackerInstance.Update(s_GlobalStopwatch);
		}

		static public bool CompareThreads(Thread a, Thread b)
		{
			// Threads match by ManagedThreadId; two nulls count as equal and a single null never
			// matches.
			if (a == null && b == null)
				return true;
			if (a == null || b == null)
				return false;

			return a.ManagedThreadId == b.ManagedThreadId;
		}

		/// <summary>
		/// With Conditional, calls to this method are left out of any caller built without the
		/// PROFILE symbol.
		/// </summary>
		[Conditional("PROFILE")]
		public void Start()
		{
		}

		private TrackerInstance GetInstance(Thread currentThread)
		{
			TrackerInstance.TrackerGroup group;
			if (!TrackerInstance.ThreadGroups.TryGet(currentThread, out group))
			{
				group = new TrackerInstance.TrackerGroup()
				{
					Roots = new List<TrackerInstance>(),
					Stack = new Stack<TrackerInstance>()
				};
				// The new group is stored for this thread before use, so later calls on the same
				// thread find and extend it.
				TrackerInstance.ThreadGroups.UnsafeSet(currentThread, group);
			}
			List<TrackerInstance> instances = null;
			// The top of the stack is the enclosing node, so the lookup runs among its children;
			// with an empty stack the thread's roots are searched.
			if (group.Stack.Count > 0)
			{
				var parent = group.Stack.Peek();
				instances = parent.Children;
			}
			else
			{
				instances = group.Roots;
			}
			var instance = FindInList(instances, findThis);
			if (instance == null)
			{
				instance = new TrackerInstance(this);
				instance.Group = group;
				instances.Add(instance);
			}

				
			// Pushing makes this node the parent for any tracker looked up next on the same
			// thread.
			group.Stack.Push(instance);

			return instance;
		}
		
		[Conditional("PROFILE")]
		public void Stop()
		{
			StopValue();
		}


		internal TimeSpan StopValue()
		{
			averageDuration = default(TimeSpan);
			return default(TimeSpan);
		}

		private T FindInList<T>(List<T> list, Predicate<T> pred)
		{
			foreach (T item in list)
			{
				if (pred(item))
					return item;
			}
			// Yields the type's default, null for TrackerInstance, when nothing matches, which
			// makes the caller create a node.
			return default(T);
		}

		static public double TimeCodeBlock(int iterations, Action code)
		{
			Stopwatch s = new Stopwatch();
			s.Start();

			for (int i = 0; i < iterations; i++)
				code();

			s.Stop();
			// Mean seconds per call; with zero iterations the floating-point division yields NaN
			// or infinity instead of throwing.
			return s.Elapsed.TotalSeconds / iterations;
		}
	}
}
