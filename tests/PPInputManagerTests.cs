using System;
using System.Collections.Generic;
using UnityEngine;
using Xunit;

/// <summary>
/// Each test plays the engine through the stand-in's host side and uses the manager as a game script
/// does. The manager, its pools and the stand-in are static, so the tests run one at a time and each
/// ends with the host quitting.
/// </summary>
public class PPInputManagerTests : IDisposable
{
	private readonly PPInputManager manager;

	public PPInputManagerTests()
	{
		// The expected world positions, such as 600 becoming 10/3, are worked out with this camera
		// tagged as the main camera, so it is made before the manager starts.
		new GameObject("Main Camera").AddComponent<Camera>().tag = "MainCamera";
		manager = PPInputManager.Instance;
	}

	public void Dispose()
	{
		// The host flags are cleared so the next test's manager starts in MouseAndKeyboard mode;
		// quitting then ends this manager and its static state.
		Host.TouchSupported = false;
		Host.MousePresent = false;
		Host.Quit();
	}

	/// <summary>
	/// A touch on the middle row of the 800 x 600 screen, where the main camera sees world x as
	/// (x - 400) / 60.
	/// </summary>
	private static Touch Finger(int id, float x, TouchPhase phase)
	{
		return new Touch { fingerId = id, position = new Vector2(x, 300f), phase = phase };
	}

	private static void PressAndRelease(KeyCode key)
	{
		Host.Keys.Add(key);
		Host.Frame();
		Host.Keys.Remove(key);
		Host.Frame();
	}

	private static void Tap(int id, float fromX, float toX)
	{
		Host.Frame(Finger(id, fromX, TouchPhase.Began));
		Host.Frame(Finger(id, toX, TouchPhase.Ended));
		// The closing empty frame is needed because an ended touch stays listed for one frame, and
		// a cancel tap only counts on the frame after it ends.
		Host.Frame();
	}

	[Fact]
	public void Job1_InstanceStartsOnceOnItsHostObjectAndSyncsOnceAFrame()
	{
		Assert.Equal(PPInputMode.MouseAndKeyboard, manager.mode);
		Assert.True(Cursor.visible);

		Host.Quit();
		Host.TouchSupported = true;
		// This is set so the test can see the manager clear it when it starts in touch mode.
		Input.simulateMouseWithTouches = true;
		PPInputManager touchManager = PPInputManager.Instance;
		Assert.Same(touchManager, PPInputManager.Instance);
		Assert.Single(Host.Objects, o => o.name == "PPInputManager");
		Assert.False(Input.simulateMouseWithTouches);
		Assert.Equal(PPInputMode.Touch, touchManager.mode);
		Assert.False(Cursor.visible);

		int syncs = 0;
		touchManager.RegisterSync(m => syncs++);
		Host.Frame();
		// Refreshing touches outside a frame does not run the sync callbacks again, so the count
		// stays at 1.
		touchManager.RefreshTouches();
		Assert.Empty(touchManager.groundLayer.Touches);
		Assert.Equal(1, syncs);
		Host.Frame();
		Assert.Equal(2, syncs);
	}

	[Fact]
	public void Job2_LayersStaySortedAndGetLayerFindsTheTopmostTaker()
	{
		Camera frontCamera = new GameObject("Front").AddComponent<Camera>();
		frontCamera.depth = 1f;
		PPInputLayer front = manager.CreateLayer(0f, frontCamera);
		PPInputLayer high = manager.CreateLayer(20f);
		PPInputLayer low = manager.CreateLayer(10f);
		// The ground layer comes first, and then layers sort by priority. A layer with a deeper
		// camera still sorts above both, even though its own priority is 0.
		Assert.Equal(new[] { manager.groundLayer, low, high, front }, manager.layers);

		front.AreaCheckDelegate = p => p.x > 0f;
		Host.Frame(Finger(1, 200f, TouchPhase.Began));
		// At x = 200 the front layer's area check fails, so the touch falls through to the next
		// layer down.
		Assert.Single(high.Touches);
		Assert.Same(front, manager.GetLayer(new Vector2(600f, 300f)));
		Assert.Same(high, manager.GetLayer(new Vector2(200f, 300f)));
		high.IsEnabled = false;
		Assert.Same(low, manager.GetLayer(new Vector2(200f, 300f)));

		frontCamera.depth = -1f;
		// With the camera depth now below the main camera, re-sorting puts the layer just above
		// ground.
		manager.UpdateLayer(front, 0f, null);
		Assert.Equal(new[] { manager.groundLayer, front, low, high }, manager.layers);
	}

	[Fact]
	public void Job2_ReleasedLayerGoesBackToThePoolWithNothingOfItsOld()
	{
		int changes = 0;
		manager.layersChanged += m => changes++;
		manager.CreateLayer(fireActionCallBack: false);
		// With fireActionCallBack false, creating the layer fires no layersChanged.
		Assert.Equal(0, changes);

		PPInputLayer layer = manager.CreateLayer();
		layer.CancelCheckDelegate = p => true;
		layer.ReceiveCancel = false;
		Host.Frame(Finger(1, 400f, TouchPhase.Began));
		PPInputManager.ReleaseLayer(layer);
		PPInputManager.ReleaseLayer(layer);
		// The second release of the same layer is ignored, so the count is 1 for the create plus 1
		// for the release.
		Assert.Equal(2, changes);
		Assert.DoesNotContain(layer, manager.layers);

		// A pooled layer comes back with its delegates null, ReceiveCancel true and no touches.
		Assert.Same(layer, manager.CreateLayer());
		Assert.Null(layer.CancelCheckDelegate);
		Assert.True(layer.ReceiveCancel);
		Assert.Empty(layer.Touches);
	}

	[Fact]
	public void Job3_TouchesGoToTheTopmostTakerAndStayOneFrameAfterTheyEnd()
	{
		PPInputLayer right = manager.CreateLayer();
		right.AreaCheckDelegate = p => p.x > 0f;
		PPInputLayer.TouchesCollection ground = manager.groundLayer.Touches;

		Host.Frame(Finger(1, 600f, TouchPhase.Began), Finger(2, 200f, TouchPhase.Began));
		PPTouchInfo touch = Assert.Single(right.Touches);
		Assert.Equal(PPTouchState.Began, touch.State);
		Assert.Equal(600f, touch.ScreenOrigin.x);
		Assert.Equal(10f / 3f, touch.Origin.x, 4);
		Assert.Single(ground);

		Host.Frame(Finger(1, 640f, TouchPhase.Moved), Finger(2, 200f, TouchPhase.Stationary));
		Assert.Equal(PPTouchState.Moved, touch.State);
		Assert.Equal(640f, touch.ScreenPosition.x);
		Assert.Equal(4f, touch.Position.x, 4);
		Assert.Equal(10f / 3f, touch.Origin.x, 4);
		Assert.Equal(PPTouchState.Stationary, ground[0].State);

		// Finger 2 begins again while tracked, which cancels its old touch.
		Host.Frame(Finger(1, 640f, TouchPhase.Ended), Finger(2, 260f, TouchPhase.Began));
		Assert.Equal(PPTouchState.Ended, Assert.Single(right.Touches).State);
		Assert.Equal(new[] { PPTouchState.Canceled, PPTouchState.Began }, new[] { ground[0].State, ground[1].State });

		Host.Frame(Finger(2, 260f, TouchPhase.Canceled));
		Assert.Empty(right.Touches);
		Assert.Equal(PPTouchState.Canceled, Assert.Single(ground).State);

		manager.groundLayer.IsEnabled = false;
		Host.Frame(Finger(3, 200f, TouchPhase.Began));
		// When no enabled layer takes a touch, it is dropped.
		Assert.Empty(ground);
		Assert.Empty(right.Touches);
	}

	[Fact]
	public void Job4_TheLeftButtonIsATouchAndTheHoverFollowsThePointer()
	{
		PPInputLayer right = manager.CreateLayer();
		right.AreaCheckDelegate = p => p.x > 0f;
		Host.MousePresent = true;
		manager.SetMode(PPInputMode.Touch);
		Host.MousePosition = new Vector3(200f, 300f, 0f);
		Host.Frame();
		// Pointer input switches the mode back within the same frame.
		Assert.Equal(PPInputMode.MouseAndKeyboard, manager.mode);
		Assert.Null(right.Hover);
		Assert.Equal(-10f / 3f, manager.groundLayer.Hover.Position.x, 4);

		Host.MousePosition = new Vector3(600f, 300f, 0f);
		Host.Keys.Add(KeyCode.Mouse0);
		Host.Frame();
		// Only the layer under the pointer holds the hover.
		Assert.Null(manager.groundLayer.Hover);
		Assert.Equal(600f, right.Hover.ScreenPosition.x);
		PPTouchInfo click = Assert.Single(right.Touches);
		Assert.Equal(PPTouchState.Began, click.State);
		Assert.Equal(10f / 3f, click.Origin.x, 4);
		Host.Frame();
		Assert.Equal(PPTouchState.Stationary, click.State);

		Host.MousePosition = new Vector3(640f, 300f, 0f);
		Host.Frame();
		Assert.Equal(PPTouchState.Moved, click.State);
		Assert.Equal(4f, click.Position.x, 4);
		Host.Keys.Clear();
		Host.Frame();
		Assert.Equal(PPTouchState.Ended, click.State);
		Host.Frame();
		Assert.Empty(right.Touches);
		Assert.Empty(manager.groundLayer.Touches);
	}

	[Fact]
	public void Job5_HandlesShareATouchUntilTheLastRelease()
	{
		Host.Frame(Finger(1, 400f, TouchPhase.Began));
		PPTouchInfo baseHandle = manager.groundLayer.Touches[0];
		// An exclusive handle hides the touch from the base handle, which reads as canceled until
		// the exclusive handle is released.
		PPTouchInfo sole = baseHandle.RetainExclusive();
		Assert.True(sole.IsExclusive);
		Assert.Equal(PPTouchState.Began, sole.State);
		Assert.Equal(PPTouchState.Canceled, baseHandle.State);
		Assert.Null(baseHandle.RetainExclusive());
		sole.Release();
		Assert.Equal(PPTouchState.Began, baseHandle.State);

		PPTouchInfo mine = baseHandle.Retain();
		// A retained handle keeps the touch alive after the base handle is released.
		baseHandle.Release();
		Assert.Equal(PPTouchState.Began, baseHandle.State);

		Assert.True(mine.UpgradeToExclusive());
		Assert.Null(baseHandle.Retain());
		Assert.False(baseHandle.UpgradeToExclusive());
		Assert.Equal(PPTouchState.Canceled, baseHandle.State);
		Assert.Equal(PPTouchState.Began, mine.State);

		// The manager lets its base handle go; this one still holds the data.
		Host.Frame(Finger(1, 400f, TouchPhase.Ended));
		Host.Frame();
		Assert.Empty(manager.groundLayer.Touches);
		Assert.Equal(PPTouchState.Ended, mine.State);
		mine.Cancel();
		Assert.Equal(PPTouchState.Canceled, mine.State);
		mine.Release();

		// The released handle is pooled and comes back as the next touch's base handle.
		Host.Frame(Finger(2, 400f, TouchPhase.Began));
		Assert.Same(mine, manager.groundLayer.Touches[0]);
		Assert.Equal(PPTouchState.Began, mine.State);
		Assert.False(mine.IsRetainedExclusive);
	}

	[Fact]
	public void Job6_EscapeAndCancelTapsCancelOnlyTheirLayer()
	{
		PPInputLayer dialog = manager.CreateLayer();
		// Tapping the left half, outside the dialog, closes it.
		dialog.CancelCheckDelegate = p => p.x < 0f;

		PressAndRelease(KeyCode.Escape);
		Assert.True(dialog.Canceled);
		Assert.False(manager.groundLayer.Canceled);
		Host.Frame();
		Assert.False(dialog.Canceled);

		dialog.ReceiveCancel = false;
		PressAndRelease(KeyCode.Escape);
		Assert.False(dialog.Canceled);
		Assert.True(manager.groundLayer.Canceled);
		dialog.ReceiveCancel = true;

		Host.Frame(Finger(1, 200f, TouchPhase.Began));
		Host.Frame(Finger(1, 200f, TouchPhase.Ended));
		Assert.False(dialog.Canceled);
		Host.Frame();
		Assert.True(dialog.Canceled);

		// A cancel tap needs both its start and its end inside the cancel area.
		Tap(1, 200f, 600f);
		Assert.False(dialog.Canceled);
		Tap(1, 600f, 200f);
		Assert.False(dialog.Canceled);

		// A touch that was canceled, or that is held exclusively, never counts as a cancel tap.
		Host.Frame(Finger(1, 200f, TouchPhase.Began));
		dialog.Touches[0].Cancel();
		Host.Frame(Finger(1, 200f, TouchPhase.Ended));
		Host.Frame();
		Assert.False(dialog.Canceled);

		Host.Frame(Finger(1, 200f, TouchPhase.Began));
		PPTouchInfo held = dialog.Touches[0].Retain();
		held.UpgradeToExclusive();
		Host.Frame(Finger(1, 200f, TouchPhase.Ended));
		Host.Frame();
		held.Release();
		Host.Frame();
		Assert.False(dialog.Canceled);
	}

	[Fact]
	public void Job7_KeysReachOnlyLayersAtOrAboveTheTopmostBlocker()
	{
		PPInputLayer popup = manager.CreateLayer();
		bool blocks = true;
		popup.CheckBlocksInputDelegate = () => blocks;
		manager.SetMode(PPInputMode.Touch);

		// A key press also switches the mode, and while the popup blocks, only layers at or above
		// it see keys.
		Host.Keys.Add(KeyCode.A);
		Host.Frame();
		Assert.False(manager.GetKeyDown(KeyCode.A, manager.groundLayer));
		Assert.Equal(PPInputMode.MouseAndKeyboard, manager.mode);
		Assert.True(manager.GetKeyDown(KeyCode.A, popup));
		Assert.False(manager.GetKey(KeyCode.A, manager.groundLayer));
		Assert.True(manager.GetKey(KeyCode.A, popup));

		blocks = false;
		Host.Keys.Clear();
		Host.Frame();
		Assert.False(manager.GetKey(KeyCode.A, popup));
		// Once the popup stops blocking, the key release reaches the ground layer.
		Assert.True(manager.GetKeyUp(KeyCode.A, manager.groundLayer));
		Assert.False(manager.GetKeyDown(KeyCode.A, popup));
	}

	[Fact]
	public void Job8_ModeChangeFiresOnceAtTheNextSyncAndTheCursorFollowsIt()
	{
		List<string> calls = new List<string>();
		manager.modeChanged += (m, oldMode, newMode) => calls.Add(oldMode + ">" + newMode);
		manager.RegisterSync(m => calls.Add("sync"));

		Host.Frame();
		Host.Frame(Finger(1, 400f, TouchPhase.Began));
		Host.Frame();
		// Each mode change is reported once, starting from Unknown for the mode set at startup.
		Assert.Equal(new[] { "sync", "Unknown>MouseAndKeyboard", "sync", "MouseAndKeyboard>Touch", "sync" }, calls);
		Assert.False(Cursor.visible);

		manager.showCursor = false;
		// showCursor cannot show the cursor while the mode is Touch.
		manager.showCursor = true;
		Assert.False(Cursor.visible);
		manager.SetMode(PPInputMode.MouseAndKeyboard);
		Host.Frame();
		Assert.True(Cursor.visible);
		manager.showCursor = false;
		Assert.False(Cursor.visible);
	}

	[Fact]
	public void Job9_HardwareChangeFiresOnceAtTheNextSyncOrWhenForced()
	{
		List<Guid> seen = new List<Guid>();
		manager.hardwareChanged += (m, oldGuid, newGuid) => seen.Add(newGuid);
		Guid pad = Guid.NewGuid();
		manager.SetHardwareGuid(pad);
		// The hardware change is held back until a sync and reported only once.
		Assert.Empty(seen);
		Host.Frame();
		Host.Frame();
		Assert.Equal(new[] { pad }, seen);

		// Forcing the event fires it at once, even though the hardware has not changed.
		manager.ForceHardwareChanged();
		Assert.Equal(new[] { pad, pad }, seen);
	}

	private class RecordingPlugin : IPPInputPlugin
	{
		public readonly List<int> Touches = new List<int>();

		public void Sync(PPInputManager manager)
		{
			Touches.Add(manager.groundLayer.Touches.Count);
		}
	}

	[Fact]
	public void Job10_PluginsAndSyncCallbacksRunOnceASyncAfterTouches()
	{
		RecordingPlugin plugin = new RecordingPlugin();
		manager.RegisterPlugin(plugin);
		// Duplicate plugins and sync callbacks are ignored, and so is a null plugin.
		manager.RegisterPlugin(plugin);
		manager.RegisterPlugin(null);
		List<bool> canceled = new List<bool>();
		Action<PPInputManager> sync = m => canceled.Add(m.groundLayer.Canceled);
		manager.RegisterSync(sync);
		manager.RegisterSync(sync);

		Host.Keys.Add(KeyCode.Escape);
		Host.Frame(Finger(1, 400f, TouchPhase.Began));
		Host.Keys.Clear();
		Host.Frame();
		manager.UnregisterSync(sync);
		Host.Frame();
		Assert.Equal(new[] { 1, 1, 1 }, plugin.Touches);
		// Escape is pressed in the first frame but cancels only in the frame where it is released.
		Assert.Equal(new[] { false, true }, canceled);
	}

	[Fact]
	public void Job11_QuitHandsEveryLayerToTheNextManager()
	{
		PPInputLayer layer = manager.CreateLayer();
		layer.AreaCheckDelegate = p => false;

		Host.Quit();
		// Quitting detaches every layer; the next manager takes over the same ground layer and
		// reuses the pooled layers with their delegates reset.
		Assert.Null(layer.Manager);
		PPInputManager next = PPInputManager.Instance;
		Assert.NotSame(manager, next);
		Assert.Same(manager.groundLayer, next.groundLayer);
		Assert.Same(layer, next.CreateLayer());
		Assert.Same(next, layer.Manager);
		Assert.Null(layer.AreaCheckDelegate);
	}
}
