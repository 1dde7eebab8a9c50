namespace SharpDropBoxClient
{
    /// <summary>
    /// Receives the CalmenoStyleRestAsyncResult of a finished asynchronous call.
    /// </summary>
    public delegate void CalmenoStyleRestClientAsyncCallback(CalmenoStyleRestAsyncResult asyncResult);
}
