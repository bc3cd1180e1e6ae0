/*
 * Unity component exposing inspector-assigned buttons and a text field; its empty Start attaches
 * no handlers itself.
 */
using UnityEngine;
using UnityEngine.UI;

public class CoresdkDemoUI : MonoBehaviour
{
    public Button loginButton;
    public Button logoutButton;
    public Button bindButton;
    public Button purchaseButton;
    public Button postBindButton;
    public Text viewText;

    private void Start()
    {
    }
}
