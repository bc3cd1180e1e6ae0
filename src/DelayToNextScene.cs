/*
 * Shows symenia for delay seconds, then sylator for another delay seconds, then loads the scene
 * named by next.
 */
using System.Collections;
using UnityEngine;

public class DelayToNextScene : MonoBehaviour
{
	 public float delay = 3;
	 public string next = "Game_Login";
	 public GameObject symenia;
	 public GameObject sylator;
	 /// <summary>
	 /// Start returns IEnumerator, so Unity runs it as a coroutine and each WaitForSeconds pauses
	 /// it without blocking the frame.
	 /// </summary>
	 private IEnumerator Start()
	 {
		 symenia.gameObject.SetActive(true);
		sylator.gameObject.SetActive(false);
		  yield return new WaitForSeconds(delay);
		 
		symenia.gameObject.SetActive(false);
		sylator.gameObject.SetActive(true);
		yield return new WaitForSeconds(delay);

		  // Reached after two waits, so with delay 3 the scene load begins about 6 seconds after
		  // Start.
		  Application.LoadLevel(next);
		 yield break;
	 }
}
