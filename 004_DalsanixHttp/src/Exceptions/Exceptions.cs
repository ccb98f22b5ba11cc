/*
 * Exception types that signal specific HTTP failures. Each one only passes a message, and
 * optionally an inner cause, to Exception. TextCssResultRequestHandler catches
 * UnauthorizedException and answers it with a 401.
 */
using System;

namespace Dalsanix.Http.Exceptions;

public class ImageNotFoundException : Exception
{
    public ImageNotFoundException(string message) : base(message)
    {
    }

    public ImageNotFoundException(string message, Exception cause) : base(message, cause)
    {
    }
}

public class RoutingMapNotInitializedException : Exception
{
    public RoutingMapNotInitializedException(string message) : base(message)
    {
    }

    public RoutingMapNotInitializedException(string message, Exception cause) : base(message, cause)
    {
    }
}

public class UnauthorizedException : Exception
{
    public UnauthorizedException(string message) : base(message)
    {
    }

    public UnauthorizedException(string message, Exception cause) : base(message, cause)
    {
    }
}
