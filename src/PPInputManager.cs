/*
 * Routes Unity touch and mouse input to a stack of layers, sorted by camera depth and then by z
 * index, with a ground layer pinned at the bottom. Sync runs once per frame, from the helper's
 * Update or earlier through Touches or RefreshTouches. It drops the touches queued last frame and
 * places new ones in the topmost enabled layer whose area check passes. It also updates tracked
 * touches, treats the left mouse button as a touch and moves the hover handle. It then hands an
 * Escape release to the topmost layer that accepts cancels, runs plugins and sync delegates, and
 * raises mode and hardware events.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

public class PPInputManager : GlobalSingleton2<PPInputManager, PPInputManager.Helper>, IComparer<PPInputLayer>
{
	private PPInputMode _oldMode;
	private PPInputMode _mode;
	private System.Guid _oldHardwareGuid;
	private System.Guid _hardwareGuid;
	private bool _showCursor;
	/// <summary>
	/// Starts at -1 so the first frame always syncs.
	/// </summary>
	internal int SyncFrame = -1;

	/// <summary>
	/// Ended, canceled or replaced touches wait here until the next Sync, so readers see their
	/// final state for one frame.
	/// </summary>
	private readonly Queue<PPTouchInfo> removeTouchQueue = new Queue<PPTouchInfo>();
	private readonly Dictionary<int, PPTouchInfo> touches = new Dictionary<int, PPTouchInfo>();
	private readonly List<PPInputLayer> _layers = new List<PPInputLayer>();
	private readonly List<IPPInputPlugin> _plugins = new List<IPPInputPlugin>();
	private readonly List<System.Action<PPInputManager>> _syncDelegates = new List<System.Action<PPInputManager>>();
	/// <summary>
	/// A base handle shared by all layers, never released here; its screen position doubles as the
	/// pointer position from the last sync.
	/// </summary>
	private readonly PPTouchInfo _hover = PPTouchInfo.InitMouse(MOUSE_HOVER);

	#region API

	public PPInputManager()
	{
		groundLayer = TouchLayerPool.Count > 0 ? TouchLayerPool.Pop() : new PPInputLayer();
		// A null camera makes the layer's camera getter fall back to Camera.main or a layer-0
		// camera.
		groundLayer.Init(this, 1000f, null);

		layers = _layers.AsReadOnly();
		_layers.Add(groundLayer);
	}

	/// <summary>
	/// Walks from the top of the stack; a layer with no area check accepts any point. Returns null
	/// if no enabled layer accepts.
	/// </summary>
	public PPInputLayer GetLayer(Vector2 screenPosition)
	{
		for (int i = _layers.Count - 1; i >= 0; i--)
		{
			PPInputLayer layer = _layers[i];

			if (!layer.IsEnabled)
				continue;

			Vector3 worldPos = layer.camera.ScreenToWorldPoint(screenPosition);
			if (layer.AreaCheckDelegate != null && !layer.AreaCheckDelegate(worldPos))
				continue;

			return layer;
		}

		return null;
	}

	public ReadOnlyCollection<PPInputLayer> layers { get; private set; }

	private const int MOUSE_CLICK = -1;
	private const int MOUSE_HOVER = -2;

	public PPInputLayer groundLayer { get; private set; }

	public event PPInputManagerModeChangedDelegate modeChanged;
	public event PPInputManagerHardwareChangedDelegate hardwareChanged;
	public event PPInputManagerStateChangeLayers layersChanged;

	public PPInputMode mode
	{
		get
		{ return _mode; }
	}

	public bool showCursor
	{
		get
		{ return _showCursor; }
		set
		{
			// The requested value is stored even while hidden, and ChangeMode applies it again
			// when the mode switches to MouseAndKeyboard.
			bool show = value && mode == PPInputMode.MouseAndKeyboard;
			if(Cursor.visible != show)
				Cursor.visible = show;
			_showCursor = value;
		}
	}

	public void RegisterPlugin(IPPInputPlugin plugin)
	{
		if (plugin == null || _plugins.Contains(plugin))
			return;
		_plugins.Add(plugin);
	}

	public void RegisterSync(System.Action<PPInputManager> sync)
	{
		if (sync == null || _syncDelegates.Contains(sync))
			return;
		_syncDelegates.Add(sync);
	}

	public void UnregisterSync(System.Action<PPInputManager> sync)
	{
		if (sync == null)
			return;

		_syncDelegates.Remove(sync);
	}

	/// <summary>
	/// Clear sets Manager to null, so a second release of the same layer returns early and the pool
	/// gets no duplicate.
	/// </summary>
	public static void ReleaseLayer(PPInputLayer layer)
	{
		PPInputManager manager = layer.Manager;
		
		if (manager == null)
			return;

		int index = manager._layers.IndexOf(layer);
		if (index < 0)
			return;

		manager._layers.RemoveAt(index);
		layer.Clear();
		PPInputManager.TouchLayerPool.Push(layer);

		manager.ReportLayersChanged();
	}

	public PPInputLayer CreateLayer(float z = 50f, Camera camera = null, PPInputLayerMode mode = PPInputLayerMode.CancelAll, bool fireActionCallBack = true)
	{
		if (camera == null)
			camera = Camera.main;

		PPInputLayer layer = TouchLayerPool.Count > 0 ?
			TouchLayerPool.Pop() : new PPInputLayer();
		layer.Init(this, z, camera);

		// A negative result is the complement of the insertion point. Example with the same camera
		// depth: ground, A z10, B z50; a new layer with z30 lands at index 2, between A and B, and
		// a higher z sits nearer the top.
		int index = _layers.BinarySearch(layer, this);
		if (index < 0)
		{
			index = ~index;
		}
		_layers.Insert(index, layer);

		if (fireActionCallBack)
		{
			this.ReportLayersChanged();
		}

		return layer;
	}

	public void ForceHardwareChanged()
	{
		ChangeHardware();
	}

	public void ReportLayersChanged()
	{
		if (layersChanged != null)
			layersChanged(this);
	}

	public void UpdateLayer(PPInputLayer layer, float z, Camera camera)
	{
		int index = _layers.IndexOf(layer);
		if (index < 0)
			return;

		// A null camera keeps the current one; the layer is removed and inserted again so the list
		// stays sorted.
		layer.Update(z, camera ? camera : layer.camera);

		_layers.RemoveAt(index);
		index = _layers.BinarySearch(layer, this);
		if (index < 0)
			index = ~index;
		_layers.Insert(index, layer);

		this.ReportLayersChanged();
	}

	public void RefreshTouches()
	{
		if (Time.frameCount != SyncFrame)
			this.Sync();
	}

	public void SetMode(PPInputMode mode)
	{
		_mode = mode;
	}

	public void SetHardwareGuid(System.Guid guid)
	{
		_hardwareGuid = guid;
	}

	/// <summary>
	/// Scans downward from the top and returns true on reaching the layer. It stops at the first
	/// layer above it whose block delegate returns true, and returns false for a layer that is not
	/// in the stack.
	/// </summary>
	public bool CheckAcceptsKeyboardInput(PPInputLayer layer)
	{
		for (int i = _layers.Count - 1; i >= 0; i--)
		{
			PPInputLayer l = _layers[i];

			if (layer == l)
				return true;

			if (l.CheckBlocksInputDelegate != null && l.CheckBlocksInputDelegate())
				break;
		}

		return false;
	}

	#region Key calls

	public bool GetKey(KeyCode key, PPInputLayer layer)
	{
		if (!Input.GetKey(key))
			return false;

		// Any pressed key switches the mode, even when the layer is blocked; the mode event fires
		// at the next Sync.
		_mode = PPInputMode.MouseAndKeyboard;

		if (!CheckAcceptsKeyboardInput(layer))
			return false;

		return true;
	}

	public bool GetKeyDown(KeyCode key, PPInputLayer layer)
	{
		if (!Input.GetKeyDown(key))
			return false;

		_mode = PPInputMode.MouseAndKeyboard;

		if (!CheckAcceptsKeyboardInput(layer))
			return false;

		return true;
	}

	public bool GetKeyUp(KeyCode key, PPInputLayer layer)
	{
		if (!Input.GetKeyUp(key))
			return false;
		
		_mode = PPInputMode.MouseAndKeyboard;
		
		if (!CheckAcceptsKeyboardInput(layer))
			return false;
		
		return true;
	}

	#endregion

	#endregion

	#region Singleton

	protected override void DoAwake()
	{
		// Keeps touches from also arriving as mouse input, which would otherwise add a second
		// click touch.
		Input.simulateMouseWithTouches = false;

		_mode = Input.touchSupported ? PPInputMode.Touch : PPInputMode.MouseAndKeyboard;
		// Unknown never equals a real mode, so the first Sync raises modeChanged.
		_oldMode = PPInputMode.Unknown;

		_showCursor = Cursor.visible;
		Cursor.visible = _showCursor && _mode == PPInputMode.MouseAndKeyboard;

		// The pointer's place at start is not taken for a move at the first sync.
		_hover.Data.ScreenPosition = Input.mousePosition;
	}

	protected override Helper AddHelper(GameObject obj)
	{
		return obj.AddComponent<PPInputManagerHelper>();
	}

	protected override void DoDestroy()
	{
		for (int i = _layers.Count - 1; i >= 0; i--)
		{
			PPInputLayer layer = _layers[i];
			layer.Clear();
			PPInputManager.TouchLayerPool.Push(layer);
		}
		_layers.Clear();
	}

	#endregion

	#region Sync

	#region Sync

	internal void Sync()
	{
		// Set first, so Touches or RefreshTouches called from plugins or delegates during this
		// sync don't start it again.
		SyncFrame = Time.frameCount;

		while (removeTouchQueue.Count > 0)
			RemoveTouch(removeTouchQueue.Dequeue());

		int count = Input.touchCount;
		for (int i = count - 1; i >= 0; i--)
			SyncTouch(i);

		if (Input.mousePresent)
			SyncMouse();

		bool cancelDown = Input.GetKeyUp(KeyCode.Escape);
		for (int i = _layers.Count - 1; i >= 0; i--)
		{
			PPInputLayer layer = _layers[i];
			// A pending cancel gesture counts for one sync only, and a disabled layer loses it.
			bool gotCancelCheck = layer.gotCancelCheck;
			layer.gotCancelCheck = false;

			if (!layer.IsEnabled || !layer.ReceiveCancel)
			{
				layer.Canceled = false;
				continue;
			}

			_layers[i].Canceled = cancelDown || gotCancelCheck;
			// Only the topmost layer that accepts cancels gets the Escape release; lower layers
			// see only their own cancel gestures.
			if (cancelDown)
				cancelDown = false;
		}

		for (int i = 0; i < _plugins.Count; i++)
		{
			_plugins[i].Sync(this);
		}

		for (int i = 0; i < _syncDelegates.Count; i++)
		{
			_syncDelegates[i](this);
		}

		// Checked after plugins and delegates, so mode or hardware changes made there are reported
		// this frame.
		if (_oldMode != _mode)
		{
			ChangeMode();
		}

		if (_hardwareGuid != _oldHardwareGuid)
		{
			ChangeHardware();
		}
	}

	private void ChangeHardware()
	{
		if (hardwareChanged != null)
			hardwareChanged(this, _oldHardwareGuid, _hardwareGuid);
		// Updated after the event, so a forced call with an unchanged guid reports equal old and
		// new values.
		_oldHardwareGuid = _hardwareGuid;
	}

	private void ChangeMode()
	{
		PPInputMode oldMode = _oldMode;
		_oldMode = _mode;

		// The cursor is only touched when entering or leaving MouseAndKeyboard; switching between
		// other modes leaves it alone.
		if(oldMode == PPInputMode.MouseAndKeyboard || _mode == PPInputMode.MouseAndKeyboard)
		{
			bool show = _mode == PPInputMode.MouseAndKeyboard && _showCursor;
			if (Cursor.visible != show)
				Cursor.visible = show;
		}

		if (modeChanged != null)
			modeChanged(this, oldMode, _mode);
	}

	#endregion

	#region SyncTouch

	private void SyncTouch(int i)
	{
		Touch rawTouch = Input.GetTouch(i);

		if (rawTouch.phase == TouchPhase.Began)
		{
			PPTouchInfo info;
			// A new touch reusing a tracked finger id cancels the old one, which RemoveTouch later
			// drops without removing the new dictionary entry.
			if (touches.TryGetValue(rawTouch.fingerId, out info))
			{
				info.Data.State = PPTouchState.Canceled;
				removeTouchQueue.Enqueue(info);
			}
			
			PPTouchInfo newInfo = PPTouchInfo.Init(rawTouch);
			
			AddTouch(newInfo, rawTouch.position);
			_mode = PPInputMode.Touch;

			return;
		}

		PPTouchInfo f;
		// Touches that no layer accepted when they began are never tracked, so their later phases
		// are ignored.
		if (!touches.TryGetValue(rawTouch.fingerId, out f))
			return;

		switch (rawTouch.phase)
		{
			case TouchPhase.Moved:
				{
					f.Data.ScreenPosition = rawTouch.position;
					f.Data.Position = f.Data.Layer.camera.ScreenToWorldPoint(rawTouch.position);
					f.Data.State = PPTouchState.Moved;
					_mode = PPInputMode.Touch;
				}
				break;
			case TouchPhase.Stationary:
				{
					// Stationary keeps the last positions.
					f.Data.State = PPTouchState.Stationary;
				}
				break;
			case TouchPhase.Ended:
				{
					f.Data.ScreenPosition = rawTouch.position;
					f.Data.Position = f.Data.Layer.camera.ScreenToWorldPoint(rawTouch.position);
					f.Data.State = PPTouchState.Ended;
					// A nonzero value means the layer's cancel check passed where the touch began;
					// the check is run again at the end point.
					if (f.Data.Cancellable != 0)
						f.Data.CheckCancellable(f.Data.Position);
					removeTouchQueue.Enqueue(f);

					_mode = PPInputMode.Touch;
				}
				break;
			case TouchPhase.Canceled:
				{
					f.Data.ScreenPosition = rawTouch.position;
					f.Data.Position = f.Data.Layer.camera.ScreenToWorldPoint(rawTouch.position);
					f.Data.State = PPTouchState.Canceled;
					removeTouchQueue.Enqueue(f);
				}
				break;
		}
	}

	private void SyncMouse()
	{
		Vector2 position = Input.mousePosition;
		// The hover handle still holds where the mouse was at the last sync.
		bool moved = position.x != _hover.Data.ScreenPosition.x || position.y != _hover.Data.ScreenPosition.y;
		if (moved)
			_mode = PPInputMode.MouseAndKeyboard;

		// The left button works as a touch: placed like a touch that begins, then following the mouse
		// while it is held.
		PPTouchInfo click;
		// Pressing the button starts a new click touch. While it is held, the touch follows the
		// pointer, and letting go ends it and queues it for removal.
		if (Input.GetMouseButtonDown(0))
		{
			AddTouch(PPTouchInfo.InitMouse(MOUSE_CLICK), position);
			_mode = PPInputMode.MouseAndKeyboard;
		}
		else if (touches.TryGetValue(MOUSE_CLICK, out click))
		{
			click.Data.ScreenPosition = position;
			click.Data.Position = click.Data.Layer.camera.ScreenToWorldPoint(position);
			click.Data.State = moved ? PPTouchState.Moved : PPTouchState.Stationary;
			if (Input.GetMouseButtonUp(0))
			{
				click.Data.State = PPTouchState.Ended;
				if (click.Data.Cancellable != 0)
					click.Data.CheckCancellable(click.Data.Position);
				removeTouchQueue.Enqueue(click);
			}
		}

		// The hover handle goes to the layer under the pointer, and the layer it left loses it.
		_hover.Data.ScreenPosition = position;
		// If no layer is under the pointer, the handle keeps its old layer, but that layer's Hover
		// stays null.
		if (_hover.Data.Layer != null)
			_hover.Data.Layer.Hover = null;
		PPInputLayer layer = GetLayer(position);
		if (layer != null)
		{
			layer.SetHover(_hover);
			_hover.Data.Position = layer.camera.ScreenToWorldPoint(position);
		}
	}

	private void AddTouch(PPTouchInfo touchInfo, Vector3 position)
	{
		// The first enabled layer from the top whose area check passes takes the touch;
		// cancellable is stored as 1 or 0.
		for (int i = _layers.Count - 1; i >= 0; i--)
		{
			PPInputLayer layer = _layers[i];

			if (!layer.IsEnabled)
				continue;

			Vector3 worldPos = layer.camera.ScreenToWorldPoint(position);
			if (layer.AreaCheckDelegate != null && !layer.AreaCheckDelegate(worldPos))
				continue;

			bool cancellable = layer.CancelCheckDelegate != null && layer.CancelCheckDelegate(worldPos);

			layer.AddTouch(touchInfo);
			touchInfo.Data.Cancellable = cancellable ? 1 : 0;
			touchInfo.Data.ScreenOrigin = position;
			touchInfo.Data.ScreenPosition = position;
			touchInfo.Data.Origin = worldPos;
			touchInfo.Data.Position = worldPos;
			touches[touchInfo.Data.FingerId] = touchInfo;

			break;
		}
	}

	private void RemoveTouch(PPTouchInfo touchInfo)
	{
		// Release(true) drops the base handle; the shared data goes back to the pool only when no
		// retained handle is left.
		touchInfo.Data.Layer.touches.Remove(touchInfo);
		
		PPTouchInfo oldInfo;
		if (touches.TryGetValue(touchInfo.Data.FingerId, out oldInfo) &&
			oldInfo.Data == touchInfo.Data)
		{
			touches.Remove(touchInfo.Data.FingerId);
		}
		
		touchInfo.Release(true);
	}

	#endregion

	#endregion
	
	#region Comparer

	int IComparer<PPInputLayer>.Compare(PPInputLayer a, PPInputLayer b)
	{
		if (a == b)
			return 0;
		
		if (a == groundLayer)
			return -1;
		if (b == groundLayer)
			return 1;
		
		// A layer with no camera counts as depth -1000. A higher depth, or with equal depths a
		// higher z, sorts later, which is nearer the top of the stack.
		float f = (b.camera ? b.camera.depth : -1000f) - 
			(a.camera ? a.camera.depth : -1000f);
		if (f < -Mathf.Epsilon)
			return 1;
		
		if (f > Mathf.Epsilon)
			return -1;
		
		f = b.ZIndex - a.ZIndex;
		if (f < -Mathf.Epsilon)
			return 1;
		
		if (f > Mathf.Epsilon)
			return -1;
		
		return 0;
	}

	#endregion

	internal static readonly Stack<PPInputLayer> TouchLayerPool = new Stack<PPInputLayer>();

	public class Helper : GlobalSingletonHelper2<PPInputManager, PPInputManager.Helper>
	{
		private void Update()
		{
			if (Time.frameCount != _singleton.SyncFrame)
				_singleton.Sync();
		}
	}
}

public enum PPInputMode
{
	Unknown,
	Touch,
	MouseAndKeyboard
}

public enum PPInputLayerMode
{
	CancelAll
}

public delegate void PPInputManagerModeChangedDelegate(PPInputManager manager, PPInputMode oldMode, PPInputMode newMode);
public delegate void PPInputManagerHardwareChangedDelegate(PPInputManager manager, System.Guid oldGuid, System.Guid newGuid);
public delegate void PPInputManagerStateChangeLayers(PPInputManager manager);

/// <summary>
/// A game's own input source, which the manager syncs once a frame after touches and cancels.
/// </summary>
public interface IPPInputPlugin
{
	void Sync(PPInputManager manager);
}
