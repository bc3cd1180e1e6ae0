/*
 * Describes the single product line of a payment: id, name, unit price, quantity, image URL and
 * description. Values sit in [SerializeField] private fields, which Unity's JsonUtility writes
 * under those field names, and the properties expose them with no validation.
 */
using System;
using UnityEngine;

namespace DALBELIO.Sdk.Unity.Payment
{
    [Serializable]
    public class PaymentItem
    {
        [SerializeField]
        private string itemId;
        [SerializeField]
        private string itemName;
        /// <summary>
        /// A double price; this class computes no total from it and the quantity.
        /// </summary>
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
            get { return itemId; }
            set { itemId = value; }
        }
        public string ItemName
        {
            get { return itemName; }
            set { itemName = value; }
        }
        public double UnitPrice
        {
            get { return unitPrice; }
            set { unitPrice = value; }
        }
        public int Quantity
        {
            get { return quantity; }
            set { quantity = value; }
        }
        public string ImageUrl
        {
            get { return imageUrl; }
            set { imageUrl = value; }
        }
        public string Description
        {
            get { return description; }
            set { description = value; }
        }

        /// <summary>
        /// Leaves every field at its default (null strings, 0 price and 0 quantity) for code that
        /// sets the properties afterwards.
        /// </summary>
        public PaymentItem()
        {

        }
        /// <summary>
        /// Assigns each argument unchanged, with no check on negative prices or zero quantities.
        /// </summary>
        public PaymentItem(string itemId, string itemName, double unitPrice, int quantity, string imageUrl, string description)
        {
            this.ItemId = itemId;
            this.ItemName = itemName;
            this.UnitPrice = unitPrice;
            this.Quantity = quantity;
            this.ImageUrl = imageUrl;
            this.Description = description;
        }
    }
}
