using UnityEngine;

/// <summary>
/// Base of a manager that lives for the whole game. The first read of Instance creates it on a host
/// object that carries its helper component; when the engine destroys that object the instance is
/// forgotten, so the next read builds a new one.
/// </summary>
public abstract class GlobalSingleton2<T, THelper>
	where T : GlobalSingleton2<T, THelper>, new()
	where THelper : GlobalSingletonHelper2<T, THelper>
{
	private static T _instance;

	public static T Instance
	{
		get
		{
			if (_instance == null)
			{
				_instance = new T();
				GameObject obj = new GameObject(typeof(T).Name);
				Object.DontDestroyOnLoad(obj);
				_instance.AddHelper(obj)._singleton = _instance;
				_instance.DoAwake();
			}
			return _instance;
		}
	}

	protected abstract void DoAwake();

	protected abstract THelper AddHelper(GameObject obj);

	protected abstract void DoDestroy();

	internal void HelperDestroyed()
	{
		DoDestroy();
		_instance = null;
	}
}

/// <summary>
/// The component on the host object, through which the engine's calls reach the singleton.
/// </summary>
public class GlobalSingletonHelper2<T, THelper> : MonoBehaviour
	where T : GlobalSingleton2<T, THelper>, new()
	where THelper : GlobalSingletonHelper2<T, THelper>
{
	protected internal T _singleton;

	private void OnDestroy()
	{
		_singleton.HelperDestroyed();
	}
}
