/*
 * Lists the three HTTP verbs the client can name: Get, Post, Delete.
 */
namespace SharpDropBoxClient
{
    public enum HttpMethod
    {
        Get, Post, Delete
    }
}
