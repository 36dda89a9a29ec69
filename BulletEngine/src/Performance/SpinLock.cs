using System;
using System.Threading;

namespace BulletEngine.Performance
{
	/// <summary>
	/// Provides a reentrant spin-lock.
	/// </summary>
	public struct SpinLock
	{
	    /// <summary>
	    /// The thread currently holding the lock.
	    /// </summary>
	    private Thread owner;
	 
	    /// <summary>
	    /// Holds the reentrancy count.
	    /// </summary>
	    private int recursion;
	 
	    /// <summary>
	    /// Acquires the lock, blocking if given contention.
	    /// </summary>
	    public void Enter()
	    {
	        // The struct has to be stored in a field and used through that field. A copy would
	        // have its own owner and count, so it would not share the lock.
	        Thread currentThread = Thread.CurrentThread;
	 
	        // Each thread must block uniquely.
	        // Our fast-path test assumed uncontended reentrancy.
	        if (this.owner == currentThread)
	        {
	            // Increment count to indicate the lock was acquired again.
	            Interlocked.Increment(ref this.recursion);
	            // Re-entry by the current owner does not spin; every Enter needs a matching Exit.
	            return;
	        }
	 
	        // Spin until the owner is null and we successfully claim it.
	        // Only then can the current thread become the owner.
	        while (Interlocked.CompareExchange(
	            ref this.owner,
	            currentThread,
	            null) != null)
	        {
	            // Intentional busy loop. 
	        }
	 
	        // Set the recursion count to indicate possible reentrancy.
	        Interlocked.Increment(ref this.recursion);
	    }
	 
	    /// <summary>
	    /// Tries to acquire the lock without blocking indefinitely.
	    /// </summary>
	    /// <returns>
	    /// Boolean indicating whether the lock could be acquired immediately.
	    /// </returns>
	    public bool TryEnter()
	    {
	        Thread currentThread = Thread.CurrentThread;
	 
	        // We do not block the local thread.
	        if (this.owner == currentThread)
	        {
	            // Increment count to indicate the lock was acquired again.
	            Interlocked.Increment(ref this.recursion);
	            return true;
	        }
	 
	        // A single attempt only: if another thread holds the lock, this returns false right
	        // away.
	        bool acquired =
	            Interlocked.CompareExchange(
	                ref this.owner,
	                currentThread,
	                null) == null;
	 
	        // Only set the recursion count if the thread acquired ownership.
	        if (acquired)
	            Interlocked.Increment(ref this.recursion);
	 
	        return acquired;
	    }
	 
	    /// <summary>
	    /// Tries to acquire the lock for a specified amount of time.
	    /// </summary>
	    /// <returns>
	    /// Boolean indicating whether the lock was acquired before the timeout elapsed.
	    /// </returns>
	    public bool TryEnter(TimeSpan timeout)
	    {
	        DateTime start = DateTime.Now;
	        Thread currentThread = Thread.CurrentThread;
	 
	        // We do not block the local thread.
	        if (this.owner == currentThread)
	        {
	            // Increment count to indicate the lock was acquired again.
	            Interlocked.Increment(ref this.recursion);
	            return true;
	        }
	 
	        // Spin until the owner is null and we successfully claim it.
	        // Only then can the current thread become the owner.
	        while (Interlocked.CompareExchange(
	            ref this.owner,
	            currentThread,
	            null) != null)
	        {
	            // The timeout is checked only while spinning. A zero timeout still allows one
	            // attempt.
	            if (DateTime.Now - start > timeout)
	                return false;
	        }
	 
	        // Set the recursion count to indicate possible reentrancy.
	        Interlocked.Increment(ref this.recursion);
	        return true;
	    }
	 
	    /// <summary>
	    /// Exits the lock after verifying the caller has ownership.
	    /// </summary>
	    public void Exit()
	    {
	        Thread currentThread = Thread.CurrentThread;
	 
	        // Only the owning thread can call Exit.
	        if (currentThread == this.owner)
	        {
	            // >1 count indicates reentrant Enter calls.
	            // Decrement count until we reach zero.
	            Interlocked.Decrement(ref this.recursion);
	            // Ownership is released only when the count returns to zero, after the last
	            // matching Exit.
	            if (this.recursion == 0)
	                this.owner = null;
	        }
	        else
	        {
	            // Calling Exit more times than Enter, or from another thread, throws.
	            throw new InvalidOperationException(
	                "Exit cannot be called by a thread which"
	                + " does not currently own the lock.");
	        }
	    }
	}
}
