/*
 * Lists the two area names, dropbox and sandbox.
 */
namespace SharpDropBoxClient
{
    public enum DropBoxAreas
    {
        dropbox,sandbox
    }
}
