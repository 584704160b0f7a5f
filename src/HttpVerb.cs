/// <summary>
/// Five HTTP request methods, declared outside any namespace.
/// </summary>
public enum HttpVerb
{
	GET,
	POST,
	PUT,
	PATCH,
	DELETE
}
