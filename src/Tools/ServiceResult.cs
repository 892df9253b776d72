namespace Ralvaro.Tools
{
    // What BaglantiServis.Check found behind one open socket.
    public sealed class ServiceResult
    {
        public string Protocol;
        public string State;
        public string Detail = string.Empty;
        public int HttpStatus;
        public long Ms;
    }
}
