// Stand-in for the AWS SDK (core runtime types): regions, credentials and the response base the
// program reads. The services themselves are kept in memory by AwsCloudStandIn.
using System;
using System.Net;

namespace Amazon
{
    public class RegionEndpoint
    {
        public static readonly RegionEndpoint EUCentral1 = new RegionEndpoint("eu-central-1");

        private RegionEndpoint(string systemName)
        {
            SystemName = systemName;
        }

        public string SystemName { get; }

        public static RegionEndpoint GetBySystemName(string systemName)
        {
            return systemName == EUCentral1.SystemName ? EUCentral1 : new RegionEndpoint(systemName);
        }

        public override string ToString() => SystemName;
    }
}

namespace Amazon.Runtime
{
    public abstract class AWSCredentials
    {
    }

    public class AnonymousAWSCredentials : AWSCredentials
    {
    }

    public class AmazonWebServiceResponse
    {
        public HttpStatusCode HttpStatusCode { get; set; } = HttpStatusCode.OK;
    }

    public class AmazonServiceException : Exception
    {
        public AmazonServiceException(string message, HttpStatusCode statusCode) : base(message)
        {
            StatusCode = statusCode;
        }

        public HttpStatusCode StatusCode { get; }
    }
}
