/// <summary>
/// HTTP methods an APIRequest is sent with.
/// </summary>
public class NetworkHandler
{
	public const string HTTP_METHOD_POST = "POST";
	public const string HTTP_METHOD_GET = "GET";
}
