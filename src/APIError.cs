/// <summary>
/// What a failed request hands its error callback; the callers need no more than that it failed
/// (APIRequester logs the status and reason).
/// </summary>
public class APIError
{
}
