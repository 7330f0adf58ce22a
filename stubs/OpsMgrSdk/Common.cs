// Stand-in for the Operations Manager SDK's exceptions, written from their callers in this project.
using System;

namespace Microsoft.EnterpriseManagement.Common
{
    public class SdkServiceNotInitializedException : Exception
    {
        public SdkServiceNotInitializedException(string message) : base(message) { }
    }

    public class ObjectNotFoundException : Exception
    {
        public ObjectNotFoundException(string message) : base(message) { }
    }

    public class ConnectorInvalidException : Exception
    {
        public ConnectorInvalidException(string message) : base(message) { }
    }

    public class ConnectorAlreadyExistsException : Exception
    {
        public ConnectorAlreadyExistsException(string message) : base(message) { }
    }
}
