// Stand-in for the NVelocity template engine: exceptions.
namespace NVelocity.Exception
{
    public class ResourceNotFoundException : System.Exception
    {
        public ResourceNotFoundException(string message) : base(message) { }
    }

    public class ParseErrorException : System.Exception
    {
        public ParseErrorException(string message) : base(message) { }
    }
}
