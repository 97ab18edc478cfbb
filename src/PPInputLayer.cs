/*
 * Holds the input that the manager routes to one layer: this frame's touches, the shared hover
 * handle while the pointer is over it, and a Canceled flag that is set at each sync. Its delegates
 * let game code limit which world points the layer takes, mark touches as cancel gestures, and
 * stop keyboard input from reaching layers below it. Layers are pooled. Init binds a layer to a
 * manager, and Clear resets its state before it goes back to the pool. Reading Touches syncs the
 * manager first if it hasn't synced this frame.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

public class PPInputLayer
{
	public class TouchesCollection : ReadOnlyCollection<PPTouchInfo>, IEnumerable<PPTouchInfo>
	{
		private List<PPTouchInfo> _list;
		public TouchesCollection(List<PPTouchInfo> list) : base(list)
		{
			_list = list;
		}

		/// <summary>
		/// Hides the base enumerator so that foreach over a TouchesCollection-typed value uses the
		/// list's struct enumerator.
		/// </summary>
		public new List<PPTouchInfo>.Enumerator GetEnumerator()
		{
			return _list.GetEnumerator();
		}
	}

	private readonly TouchesCollection readOnlyTouches;
	private Camera _camera;

	public bool IsEnabled = true;

	public Func<Vector3, bool> AreaCheckDelegate;
	public Func<Vector3, bool> CancelCheckDelegate;
	public Func<bool> CheckBlocksInputDelegate;

	internal List<PPTouchInfo> touches = new List<PPTouchInfo>();
	internal bool gotCancelCheck;
	public bool ReceiveCancel = true;

	public PPInputLayer()
	{
		readOnlyTouches = new TouchesCollection(touches);
	}

	public float ZIndex { get; private set; }

	/// <summary>
	/// Falls back to Camera.main, then to the first camera whose culling mask includes layer 0, and
	/// caches the result. Unity's null check also treats a destroyed camera as missing, so the
	/// search runs again.
	/// </summary>
	public Camera camera
	{
		get
		{
			if (!_camera)
				_camera = Camera.main;
			if (!_camera)
			{
				Camera[] cameras = Camera.allCameras;
				for (int i = 0; i < cameras.Length; i++)
				{
					if ((cameras[i].cullingMask & 1) != 0)
					{
						_camera = cameras[i];
						break;
					}
				}
			}
			return _camera;
		}
		private set { _camera = value; }
	}

	public bool Canceled { get; internal set; }

	public PPTouchInfo Hover { get; internal set; }

	public TouchesCollection Touches
	{
		get
		{
			// Lazy sync, so touches read before the helper's Update already reflect this frame.
			if (Manager.SyncFrame != Time.frameCount)
				Manager.Sync();
			return readOnlyTouches;
		}
	}

	public PPInputManager Manager { get; private set; }

	public void Init(PPInputManager manager, float zIndex, Camera camera)
	{
		Manager = manager;
		ZIndex = zIndex;
		this.camera = camera;
		gotCancelCheck = false;
	}

	internal void Update(float zIndex, Camera camera)
	{
		ZIndex = zIndex;
		this.camera = camera;
	}

	internal void AddTouch(PPTouchInfo t)
	{
		touches.Add(t);
		// Recording the layer lets the manager later remove the touch from this list and convert
		// its positions with this layer's camera.
		t.Data.Layer = this;
	}

	internal void SetHover(PPTouchInfo t)
	{
		Hover = t;
		t.Data.Layer = this;
	}

	/// <summary>
	/// ZIndex is left as it is, because Init always sets it again.
	/// </summary>
	internal void Clear()
	{
		AreaCheckDelegate = null;
		CancelCheckDelegate = null;
		CheckBlocksInputDelegate = null;
		touches.Clear();
		Manager = null;
		gotCancelCheck = false;
		Canceled = false;
		IsEnabled = true;
		ReceiveCancel = true;
		Hover = null;
		camera = null;
	}
}
