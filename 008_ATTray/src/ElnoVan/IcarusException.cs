/*
 * Internal exception type whose three constructors pass an optional message and inner exception
 * unchanged to Exception.
 */
using System;

namespace ElnoVan
{
  class IcarusException : Exception
  {
    public IcarusException() : base()
    {
    }

    public IcarusException(string message) : base(message)
    {
    }

    public IcarusException(string message, Exception innerException) : base(message, innerException)
    {
    }
  }
}
