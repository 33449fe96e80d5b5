// Stand-in for the AWS SDK's IoT clients (registry and device data plane): the calls the program
// makes, answered by the in-memory AwsCloudStandIn.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Amazon.IoT.Model;
using Amazon.IotData.Model;
using Amazon.Runtime;

namespace Amazon.IoT.Model
{
    public class AttachPolicyRequest
    {
        public string PolicyName { get; set; }
        public string Target { get; set; }
    }

    public class AttachPolicyResponse : AmazonWebServiceResponse { }

    public class ListPrincipalThingsRequest
    {
        public string Principal { get; set; }
        public int MaxResults { get; set; }
        public string Marker { get; set; }
    }

    public class ListPrincipalThingsResponse : AmazonWebServiceResponse
    {
        public List<string> Things { get; set; } = new List<string>();
        public string NextMarker { get; set; }
    }

    public class AttachThingPrincipalRequest
    {
        public string ThingName { get; set; }
        public string Principal { get; set; }
    }

    public class AttachThingPrincipalResponse : AmazonWebServiceResponse { }

    public class DetachThingPrincipalRequest
    {
        public string ThingName { get; set; }
        public string Principal { get; set; }
    }

    public class DetachThingPrincipalResponse : AmazonWebServiceResponse { }
}

namespace Amazon.IoT
{
    public class AmazonIoTClient : IDisposable
    {
        private readonly string _accessKeyId;

        /// <summary>
        /// Keeps only the access key ID of identity pool credentials and ignores the region, while
        /// the SDK client signs each request and sends it to that region; other credentials leave
        /// the ID null.
        /// </summary>
        public AmazonIoTClient(AWSCredentials credentials, RegionEndpoint region)
        {
            _accessKeyId = (credentials as CognitoIdentity.Model.Credentials)?.AccessKeyId;
        }

        public Task<AttachPolicyResponse> AttachPolicyAsync(AttachPolicyRequest request)
        {
            AwsCloudStandIn.AttachPolicy(_accessKeyId, request.PolicyName, request.Target);
            return Task.FromResult(new AttachPolicyResponse());
        }

        public Task<ListPrincipalThingsResponse> ListPrincipalThingsAsync(string principal)
        {
            return ListPrincipalThingsAsync(new ListPrincipalThingsRequest { Principal = principal });
        }

        /// <summary>
        /// Pages by MaxResults; the marker is the index of the next page's first thing.
        /// </summary>
        public Task<ListPrincipalThingsResponse> ListPrincipalThingsAsync(ListPrincipalThingsRequest request)
        {
            List<string> things = AwsCloudStandIn.ListPrincipalThings(_accessKeyId, request.Principal);
            int start = string.IsNullOrEmpty(request.Marker) ? 0 : int.Parse(request.Marker);
            int count = request.MaxResults > 0 ? Math.Min(request.MaxResults, things.Count - start) : things.Count - start;

            return Task.FromResult(new ListPrincipalThingsResponse
            {
                Things = things.GetRange(start, count),
                NextMarker = start + count < things.Count ? (start + count).ToString() : null
            });
        }

        public Task<AttachThingPrincipalResponse> AttachThingPrincipalAsync(AttachThingPrincipalRequest request)
        {
            AwsCloudStandIn.AttachThingPrincipal(_accessKeyId, request.ThingName, request.Principal);
            return Task.FromResult(new AttachThingPrincipalResponse());
        }

        public Task<DetachThingPrincipalResponse> DetachThingPrincipalAsync(DetachThingPrincipalRequest request)
        {
            AwsCloudStandIn.DetachThingPrincipal(_accessKeyId, request.ThingName, request.Principal);
            return Task.FromResult(new DetachThingPrincipalResponse());
        }

        public void Dispose()
        {
        }
    }
}

namespace Amazon.IotData.Model
{
    public class GetThingShadowRequest
    {
        public string ThingName { get; set; }
    }

    public class GetThingShadowResponse : AmazonWebServiceResponse
    {
        public MemoryStream Payload { get; set; }
    }

    public class UpdateThingShadowRequest
    {
        public string ThingName { get; set; }
        public MemoryStream Payload { get; set; }
    }

    public class UpdateThingShadowResponse : AmazonWebServiceResponse
    {
        public MemoryStream Payload { get; set; }
    }

    public class PublishRequest
    {
        public string Topic { get; set; }
        public int Qos { get; set; }
        public MemoryStream Payload { get; set; }
    }

    public class PublishResponse : AmazonWebServiceResponse { }
}

namespace Amazon.IotData
{
    public class AmazonIotDataClient : IDisposable
    {
        private readonly string _accessKeyId;

        /// <summary>
        /// The service URL is ignored here, while the SDK client sends its requests to that
        /// endpoint.
        /// </summary>
        public AmazonIotDataClient(string serviceUrl, AWSCredentials credentials)
        {
            _accessKeyId = (credentials as CognitoIdentity.Model.Credentials)?.AccessKeyId;
        }

        public Task<GetThingShadowResponse> GetThingShadowAsync(GetThingShadowRequest request)
        {
            string document = AwsCloudStandIn.GetShadow(_accessKeyId, request.ThingName);
            return Task.FromResult(new GetThingShadowResponse { Payload = new MemoryStream(Encoding.UTF8.GetBytes(document)) });
        }

        public Task<UpdateThingShadowResponse> UpdateThingShadowAsync(UpdateThingShadowRequest request)
        {
            string document = Encoding.UTF8.GetString(request.Payload.ToArray());
            AwsCloudStandIn.UpdateShadow(_accessKeyId, request.ThingName, document);
            // Echoes the written document, while the service answers with the resulting state plus
            // metadata, version and timestamp.
            return Task.FromResult(new UpdateThingShadowResponse { Payload = new MemoryStream(Encoding.UTF8.GetBytes(document)) });
        }

        public Task<PublishResponse> PublishAsync(PublishRequest request)
        {
            // Qos is not passed on here, while the SDK sends it with the message.
            AwsCloudStandIn.Publish(_accessKeyId, request.Topic, request.Payload.ToArray());
            return Task.FromResult(new PublishResponse());
        }

        public void Dispose()
        {
        }
    }
}
