/*
 * Library exception; the constructor taking only an exception copies its message and keeps it as
 * the inner exception.
 */
namespace IBM.Fenmeto
{
	using System;
	
	public class FenmetoException : System.ApplicationException
	{
		public FenmetoException(string message):base(message)
		{
		}
		
		public FenmetoException()
		{
		}
        
		public FenmetoException(string message, Exception innerException) : base(message, innerException)
		{
		}

		public FenmetoException(Exception ex)
			: base(ex.Message, ex)
		{
		}
	}
}
