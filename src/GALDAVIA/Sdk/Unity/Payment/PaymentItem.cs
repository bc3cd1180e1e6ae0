/*
 * Describes one line of a payment: item id, name, unit price, quantity, image URL and description.
 * Unity serializes it through its private [SerializeField] fields, and plain get/set properties
 * reach those fields without checking anything.
 */
using System;
using UnityEngine;

namespace GALDAVIA.Sdk.Unity.Payment
{
    [Serializable]
    public class PaymentItem
    {
        [SerializeField]
        private string itemId;
        [SerializeField]
        private string itemName;
        [SerializeField]
        private double unitPrice;
        [SerializeField]
        private int quantity;
        [SerializeField]
        private string imageUrl;
        [SerializeField]
        private string description;

        public string ItemId
        {
            get => itemId;
            set => itemId = value;
        }
        public string ItemName
        {
            get => itemName;
            set => itemName = value;
        }
        public double UnitPrice
        {
            get => unitPrice;
            set => unitPrice = value;
        }
        public int Quantity
        {
            get => quantity;
            set => quantity = value;
        }
        public string ImageUrl
        {
            get => imageUrl;
            set => imageUrl = value;
        }
        public string Description
        {
            get => description;
            set => description = value;
        }

        /// <summary>
        /// Leaves every field at its default (null strings, a price of 0 and a quantity of 0) until
        /// the properties are assigned.
        /// </summary>
        public PaymentItem()
        {
        }

        /// <summary>
        /// Copies each argument as given; nothing is checked, so a zero or negative price or
        /// quantity passes through unchanged.
        /// </summary>
        public PaymentItem(string itemId, string itemName, double unitPrice, int quantity, string imageUrl, string description)
        {
            ItemId = itemId;
            ItemName = itemName;
            UnitPrice = unitPrice;
            Quantity = quantity;
            ImageUrl = imageUrl;
            Description = description;
        }
    }
}
