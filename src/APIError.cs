/// <summary>
/// Why a request failed: the HTTP status (0 when no answer came) and a message.
/// </summary>
public class APIError
{
	public int statusCode;
	public string message;

	public APIError(int statusCode, string message)
	{
		this.statusCode = statusCode;
		this.message = message;
	}

	public override string ToString()
	{
		return statusCode + " " + message;
	}
}
