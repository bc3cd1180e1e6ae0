/*
 * Wraps the static SingularSDK API in a MonoBehaviour that DataAnalystManager adds to its
 * GameObject and starts with InitAndStart. That method attaches the SDK component, initializes it
 * and registers this object as the link handler. Event methods build string-valued attribute
 * dictionaries where they carry data, then call SingularSDK.Event. Every SDK call sits in a
 * try/catch that logs the exception message, so a failing SDK call does not throw into the
 * analytics caller.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DALBELIO.Sdk.Unity.DataAnalyst
{
    public class SingularCustomObjectScript : MonoBehaviour, SingularLinkHandler
    {
        private SingularSDK m_singularSDK;
        
        public void InitAndStart()
        {
            try
            {
                // The SDK component goes on this same GameObject. If any of these three steps
                // throws, the message is logged and the remaining steps are skipped.
                m_singularSDK = gameObject.AddComponent<SingularSDK>();
                SingularSDK.InitializeSingularSDK();
                SingularSDK.SetSingularLinkHandler(this);
            }
            catch (Exception ex)
            {
                Debug.LogError("Exception in init Singular : " + ex.Message);
            }
        }
        
        public void SetCustomerUserId(string userId)
        {
            try
            {
                // The same value is sent as both the user id and the device user id.
                SingularSDK.SetCustomUserId(userId);
                SingularSDK.SetDeviceCustomUserId(userId);
            }
            catch (Exception ex)
            {
                Debug.LogError("Exception in Singular SetCustomerUserId : " + ex.Message);
            }
        }
        
        public void CompletedRegistrationEvent()
        {
            try
            {
                // registration_method has the same fixed value for every registration.
                Dictionary<string, object> registrationData = new Dictionary<string, object>
                {
                    { "registration_method", "DALBELIO" }
                };
                SingularSDK.Event(registrationData, "Registration");
            }
            catch (Exception ex)
            {
                Debug.LogError("Exception in Singular CompletedRegistrationEvent : " + ex.Message);
            }
        }
        
        public void LoginEvent()
        {
            try
            {
                SingularSDK.Event("Login");
            }
            catch (Exception ex)
            {
                Debug.LogError("Exception in Singular LoginEvent : " + ex.Message);
            }
        }
        
        public void LevelAchievedEvent(int level, int score)
        {
            try
            {
                // Numbers are converted to strings before sending, so level 3 and score 120 become
                // "3" and "120".
                string levelData = level.ToString();
                string scoreData = score.ToString();
                Dictionary<string, object> levelAchievedData = new Dictionary<string, object>
                {
                    { "level", levelData },
                    { "score", scoreData }
                };
                SingularSDK.Event("Level_Achieved", levelAchievedData);
            }
            catch (Exception ex)
            {
                Debug.LogError("Exception in Singular LevelAchievedEvent : " + ex.Message);
            }
        }
        
        public void StepCompletionEvent(string stepId, string stepName, bool isSuccess)
        {
            try
            {
                // The bool is sent as the text "true" or "false", not as a boolean.
                Dictionary<string, object> StepData = new Dictionary<string, object>
                {
                    { "success", isSuccess ? "true" : "false" },
                    { "step_id", stepId },
                    { "step_content", stepName }
                };

                SingularSDK.Event(StepData, "Step_Completion");
            }
            catch (Exception ex)
            {
                Debug.LogError("Exception in Singular StepCompletionEvent : " + ex.Message);
            }
        }
        
        public void TutorialCompletionEvent(string tutorialId, string tutorialName)
        {
            try
            {
                // success is always "true" here; tutorials have no failure variant.
                Dictionary<string, object> TutorialData = new Dictionary<string, object>
                {
                    { "success", "true" },
                    { "tutorial_id", tutorialId },
                    { "tutorial_content", tutorialName }
                };

                SingularSDK.Event(TutorialData, "Tutorial_Completion");
            }
            catch (Exception ex)
            {
                Debug.LogError("Exception in Singular TutorialCompletionEvent : " + ex.Message);
            }
        }
        
        public void InitiatedCheckoutEvent(string itemId, string itemName, double price, string currency, int quantity)
        {
            try
            {
                // ToString follows the current culture, so a price of 1.5 becomes "1.5" or "1,5"
                // depending on the device locale. A quantity of 2 becomes "2".
                string priceData = price.ToString();
                string quantityData = quantity.ToString();
                Dictionary<string, object> initiatedCheckoutData = new Dictionary<string, object>
                {
                    { "price", priceData },
                    { "product_id", itemId },
                    { "product", itemName },
                    { "currency", currency },
                    { "quantity", quantityData },
                    
                };

                SingularSDK.Event(initiatedCheckoutData, "Initiated_Checkout");
            }
            catch (Exception ex)
            {
                Debug.LogError("Exception in Singular InitiatedCheckoutEvent : " + ex.Message);
            }
        }

        public void ShowAdsEvent()
        {
            try
            {
                SingularSDK.Event("Show_Ads");
            }
            catch (Exception ex)
            {
                Debug.LogError("Exception in Singular ShowAdsEvent : " + ex.Message);
            }
        }
        public void OnSingularLinkResolved(SingularLinkParams linkParams)
        {
            string deeplink = linkParams.Deeplink;
            string passthrough = linkParams.Passthrough;
            bool isDeferred = linkParams.IsDeferred;
        }
    }
}
