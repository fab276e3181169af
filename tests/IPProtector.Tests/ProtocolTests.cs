using System.Linq;
using IPProtectorCommon.Protocol;
using Xunit;

namespace IPProtector.Tests
{
    public class ProtocolTests
    {
        [Fact]
        public void ParamsAndCompressedBytesKeepTheirTypesOverTheWireForm()
        {
            byte[] bytes = Enumerable.Range(0, 5000).Select(i => (byte)(i % 7)).ToArray();
            Protocol message = new Protocol();
            Protocol.Request request = new Protocol.Request("getFiles", "GetFiles");
            request.Params["filesHashes"] = "AB$$CD";
            request.Params.AddParam(new Protocol.Param("count", 3));
            request.Params["isPro"] = true;
            message.AddRequest(request);
            Protocol.Value value = new Protocol.Value();
            value.Params["fileLogicTypeId"] = 2;
            value.SetValue(bytes, true);
            Protocol.Response response = new Protocol.Response("getFiles", new Protocol.Status(Protocol.State.Success, "ok"));
            response.Values.Add(value);
            message.AddResponse(response);

            Protocol back = Protocol.FromXml(message.ToXml());

            Protocol.Request r = back.Requests.Single();
            Assert.Equal("GetFiles", r.Command);
            Assert.Equal("AB$$CD", r.Params["filesHashes"]);
            Assert.Equal(3, r.Params["count"]);
            Assert.Equal(true, r.Params["isPro"]);
            Protocol.Value v = back.GetResponse("getFiles").Values.First();
            Assert.Equal(Protocol.State.Success, back.GetResponse("getFiles").Status.State);
            Assert.Equal(2, (int)v.Params["fileLogicTypeId"]);
            Assert.Null(v.Params["fileName"]);
            Assert.True(v.IsCompressed && v.BytesValue.Length < bytes.Length);
            Assert.Equal(bytes, v.GetValue(v.IsCompressed));
            Assert.Null(back.GetResponse("setCode"));
        }
    }
}
