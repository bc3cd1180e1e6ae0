using UnityEngine;

/// <summary>
/// The navigation bar of the game scenes. Its blocker stops the player's input while a purchase runs.
/// </summary>
public class NavBar : MonoBehaviour
{
	public static NavBar Instance;

	public bool IsBlocked { get; private set; }

	void Awake()
	{
		Instance = this;
	}

	public void EnableBlocker()
	{
		IsBlocked = true;
	}

	public void DisableBlocker()
	{
		IsBlocked = false;
	}
}
