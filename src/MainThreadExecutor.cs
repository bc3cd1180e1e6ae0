using UnityEngine;

/// <summary>
/// A behaviour that lives across scenes, to run coroutines that must outlive their caller.
/// </summary>
public class MainThreadExecutor : MonoBehaviour
{
	private static MainThreadExecutor _instance;
	public static MainThreadExecutor instance
	{
		get
		{
			if (_instance == null)
			{
				GameObject go = new GameObject("MainThreadExecutor");
				DontDestroyOnLoad(go);
				_instance = go.AddComponent<MainThreadExecutor>();
			}
			return _instance;
		}
	}
}
