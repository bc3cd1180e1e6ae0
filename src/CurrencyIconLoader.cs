/*
 * At start, loads the currency icon named by the platform singleton from the /currency/ folder
 * into the attached ImageFromFile.
 */
using UnityEngine;

[RequireComponent(typeof(ImageFromFile))]
public class CurrencyIconLoader : MonoBehaviour {
    private ImageFromFile img;
    void Start()
    {
        img = GetComponent<ImageFromFile>();
        if (img != null)
        {
            // 组装图片路径
            string imgFileName = QTGamePlatformFlowSingleton.Instance.GetCurrencyIconFileName();
            // An empty file name leaves just the folder path.
            string filePath = "/currency/" + imgFileName;
            img.filePath = filePath;
            img.LoadTex();
        }
    }
}
