/*
 * Splits each touch into pooled shared data and handles onto it. The manager owns one base handle
 * per touch. Game code gets more handles through Retain or RetainExclusive, each of which adds to
 * a retain count, and releasing the last handle returns the data to its pool. While one handle is
 * exclusive, all other handles report Canceled. Data released with a confirmed cancel gesture that
 * was never canceled marks its layer, so the next Sync sets Canceled on it.
 */
using System.Collections.Generic;
using UnityEngine;

public class PPTouchInfo
{
	internal bool Base;
	internal PPTouchData Data;

	public Vector2 ScreenPosition { get { return Data.ScreenPosition; } }
	public Vector2 ScreenOrigin { get { return Data.ScreenOrigin; } }

	public Vector2 Position { get { return Data.Position; } }
	public Vector2 Origin { get { return Data.Origin; } }

	public PPTouchState State
	{
		get
		{
			// Cancel on any handle marks the shared data, so every handle for the touch reports
			// Canceled.
			if (Data.Canceled || (Data.Exclusive != null && Data.Exclusive != this))
			{
				return PPTouchState.Canceled;
			}
			return Data.State;
		}
	}

	public bool IsRetainedExclusive { get { return Data.Exclusive != null; } }
	public bool IsExclusive { get { return Data.Exclusive == this; } }
	
	public PPTouchInfo Retain()
	{
		// Returns null while any handle holds exclusivity.
		return IsRetainedExclusive ? null : Init(this);
	}

	public PPTouchInfo RetainExclusive()
	{
		if (IsRetainedExclusive)
			return null;

		PPTouchInfo instance = Init(this);
		instance.Data.Exclusive = instance;
		return instance;
	}

	public bool UpgradeToExclusive()
	{
		if (IsRetainedExclusive)
			return false;

		Data.Exclusive = this;
		return true;
	}

	public void Release()
	{
		Release(false);
	}

	internal void Release(bool isBase)
	{
		// Only the manager releases a base handle, by passing true.
		if (Base && !isBase)
		{
			Debug.LogWarning("Can't release base touch");
			return;
		}
		
		Base = false;
		Data.RetainCount--;
		Data.Infos.Remove(this);
		
		touchInfoPool.Push(this);

		// Clearing exclusivity lets the other handles report their real state again.
		if (Data.Exclusive == this)
			Data.Exclusive = null;

		if (Data.RetainCount == 0)
			Data.Release();

		Data = null;
	}

	public void Cancel()
	{
		Data.Canceled = true;
	}

	internal static PPTouchInfo Init(Touch t)
	{
		PPTouchInfo initInstance = touchInfoPool.Count > 0 ?
			touchInfoPool.Pop() : new PPTouchInfo();
		initInstance.Base = true;
		initInstance.Data = PPTouchData.New();
		initInstance.Data.FingerId = t.fingerId;
		initInstance.Data.RetainCount = 1;
		initInstance.Data.State = PPTouchState.Began;
		initInstance.Data.Infos.Add(initInstance);
		return initInstance;
	}

	internal static PPTouchInfo InitMouse(int fingerId)
	{
		PPTouchInfo initInstance = touchInfoPool.Count > 0 ?
			touchInfoPool.Pop() : new PPTouchInfo();
		initInstance.Base = true;
		initInstance.Data = PPTouchData.New();
		initInstance.Data.FingerId = fingerId;
		initInstance.Data.RetainCount = 1;
		initInstance.Data.State = PPTouchState.Began;
		initInstance.Data.Infos.Add(initInstance);
		return initInstance;
	}

	internal static PPTouchInfo Init(PPTouchInfo t)
	{
		PPTouchInfo initInstance = touchInfoPool.Count > 0 ?
			touchInfoPool.Pop() : new PPTouchInfo();
		initInstance.Base = false;
		initInstance.Data = t.Data;
		initInstance.Data.RetainCount++;
		initInstance.Data.Infos.Add(initInstance);
		return initInstance;
	}

	private static readonly Stack<PPTouchInfo> touchInfoPool = new Stack<PPTouchInfo>();
}

internal class PPTouchData
{
	public Vector2 ScreenPosition;
	public Vector2 ScreenOrigin;

	public Vector2 Position;
	public Vector2 Origin;

	public PPTouchState State;
	public int FingerId;
	public PPInputLayer Layer;
	public bool Canceled;
	/// <summary>
	/// 0 means no cancel gesture, 1 means the layer's cancel check passed where the touch began,
	/// and 2 means it also passed at the end while no handle was exclusive.
	/// </summary>
	public int Cancellable;
	
	public int RetainCount;
	public List<PPTouchInfo> Infos = new List<PPTouchInfo>();
	public PPTouchInfo Exclusive;

	public static PPTouchData New()
	{
		return touchDataPool.Count > 0 ? touchDataPool.Pop() : new PPTouchData();
	}

	public void Release()
	{
		// Read and cleared by the layer's next Sync, which then sets Canceled for one frame.
		if (Cancellable == 2 && !Canceled)
			Layer.gotCancelCheck = true;
		Infos.Clear();
		RetainCount = 0;
		Exclusive = null;
		Layer = null;
		Canceled = false;
		Cancellable = 0;
		touchDataPool.Push(this);
	}

	internal void CheckCancellable(Vector3 pos)
	{
		if (Cancellable != 1 || Exclusive != null || Layer.CancelCheckDelegate == null)
			return;

		if (!Layer.CancelCheckDelegate(pos))
			return;

		Cancellable = 2;
	}
	
	private static readonly Stack<PPTouchData> touchDataPool = new Stack<PPTouchData>();
}

public enum PPTouchState
{
	Began,
	Moved,
	Stationary,
	Ended,
	Canceled
}
