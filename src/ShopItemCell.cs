using UnityEngine;

/// <summary>
/// A cell of the shop list.
/// </summary>
public class ShopItemCell : MonoBehaviour
{
}
