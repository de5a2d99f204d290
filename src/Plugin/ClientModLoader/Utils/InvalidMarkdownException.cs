/*
 * Thrown by the rich text renderer when it meets malformed markup.
 */
using System;

namespace Plugin.ClientModLoader.Utils;

public class InvalidMarkdownException : Exception
{
    public InvalidMarkdownException(string message) : base(message)
    {
    }
}
