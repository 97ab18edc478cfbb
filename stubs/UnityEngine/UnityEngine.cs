// A stand-in for the Unity engine, not the engine itself: only the members that the input scripts
// call, doing their real work so that the scripts build and run outside Unity. Host.cs beside it
// plays the engine's part (devices, frames, quit).
using System.Collections.Generic;

namespace UnityEngine
{
	public struct Vector2
	{
		public float x;
		public float y;

		public Vector2(float x, float y)
		{
			this.x = x;
			this.y = y;
		}

		public static implicit operator Vector3(Vector2 v)
		{
			return new Vector3(v.x, v.y, 0f);
		}
	}

	public struct Vector3
	{
		public float x;
		public float y;
		public float z;

		public Vector3(float x, float y, float z)
		{
			this.x = x;
			this.y = y;
			this.z = z;
		}

		public static implicit operator Vector2(Vector3 v)
		{
			return new Vector2(v.x, v.y);
		}
	}

	public class Object
	{
		public string name;
		internal bool destroyed;

		/// <summary>
		/// False for null and for a destroyed object, as in the engine.
		/// </summary>
		public static implicit operator bool(Object obj)
		{
			return obj != null && !obj.destroyed;
		}

		/// <summary>
		/// Destroys at once; a GameObject takes its components with it, and each MonoBehaviour gets
		/// its OnDestroy.
		/// </summary>
		public static void Destroy(Object obj)
		{
			if (!obj)
				return;
			obj.destroyed = true;

			GameObject gameObject = obj as GameObject;
			if (gameObject != null)
			{
				Host.Objects.Remove(gameObject);
				foreach (Component component in gameObject.components)
					Destroy(component);
			}
			else if (obj is MonoBehaviour)
				Host.Send(obj, "OnDestroy");
		}

		/// <summary>
		/// The stand-in loads no scenes, so every object already lives until it is destroyed.
		/// </summary>
		public static void DontDestroyOnLoad(Object target)
		{
		}
	}

	public class Component : Object
	{
		public GameObject gameObject { get; internal set; }
		public string tag { get; set; }
	}

	public class MonoBehaviour : Component
	{
	}

	public class GameObject : Object
	{
		internal readonly List<Component> components = new List<Component>();

		public GameObject(string name)
		{
			this.name = name;
			Host.Objects.Add(this);
		}

		public T AddComponent<T>() where T : Component, new()
		{
			T component = new T();
			component.gameObject = this;
			components.Add(component);
			return component;
		}
	}

	/// <summary>
	/// An orthographic camera standing at the world origin: the screen's centre maps to the origin,
	/// and orthographicSize world units reach from there to the top of the screen.
	/// </summary>
	public class Camera : Component
	{
		public int cullingMask = -1;
		public float depth;
		public float orthographicSize = 5f;

		public static Camera main
		{
			get
			{
				foreach (Camera camera in allCameras)
				{
					if (camera.tag == "MainCamera")
						return camera;
				}
				return null;
			}
		}

		public static Camera[] allCameras
		{
			get
			{
				List<Camera> cameras = new List<Camera>();
				foreach (GameObject gameObject in Host.Objects)
				{
					foreach (Component component in gameObject.components)
					{
						if (component is Camera && component)
							cameras.Add((Camera)component);
					}
				}
				return cameras.ToArray();
			}
		}

		public Vector3 ScreenToWorldPoint(Vector3 position)
		{
			float unitsPerPixel = 2f * orthographicSize / Host.ScreenHeight;
			return new Vector3((position.x - Host.ScreenWidth / 2f) * unitsPerPixel,
				(position.y - Host.ScreenHeight / 2f) * unitsPerPixel, position.z);
		}
	}

	public static class Time
	{
		public static int frameCount { get; internal set; }
	}

	public enum TouchPhase
	{
		Began,
		Moved,
		Stationary,
		Ended,
		Canceled
	}

	public struct Touch
	{
		public int fingerId;
		public Vector2 position;
		public TouchPhase phase;
	}

	public enum KeyCode
	{
		None = 0,
		Escape = 27,
		Space = 32,
		A = 97,
		Mouse0 = 323
	}

	/// <summary>
	/// Reads the devices as the host set them for the current frame.
	/// </summary>
	public static class Input
	{
		public static bool simulateMouseWithTouches = true;

		public static bool touchSupported { get { return Host.TouchSupported; } }

		public static bool mousePresent { get { return Host.MousePresent; } }

		public static Vector3 mousePosition { get { return Host.MousePosition; } }

		public static int touchCount { get { return Host.Touches.Count; } }

		public static Touch GetTouch(int index)
		{
			return Host.Touches[index];
		}

		public static bool GetKey(KeyCode key)
		{
			return Host.keys.Contains(key);
		}

		public static bool GetKeyDown(KeyCode key)
		{
			return Host.keys.Contains(key) && !Host.lastKeys.Contains(key);
		}

		public static bool GetKeyUp(KeyCode key)
		{
			return !Host.keys.Contains(key) && Host.lastKeys.Contains(key);
		}

		// The host holds a mouse button as the key Mouse0 and those after it.
		public static bool GetMouseButtonDown(int button)
		{
			return GetKeyDown(KeyCode.Mouse0 + button);
		}

		public static bool GetMouseButtonUp(int button)
		{
			return GetKeyUp(KeyCode.Mouse0 + button);
		}
	}

	public static class Cursor
	{
		public static bool visible = true;
	}

	public static class Mathf
	{
		public const float Epsilon = float.Epsilon;
	}

	public static class Debug
	{
		public static void LogWarning(object message)
		{
			System.Console.WriteLine("Warning: " + message);
		}
	}
}
