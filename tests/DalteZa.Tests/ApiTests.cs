using GalviNix.Legacy.Core;
using Xunit;

namespace DalteZa.Tests
{
    public class ApiTests : Env
    {
        [Fact]
        public void NativePathReadsBodiesAndKeepsErrorStatuses()
        {
            var r = ApiClient.Get("/api/pos/tables");
            Assert.True(r.Ok, r.Error);
            Assert.Equal(3, ApiClient.GetList("/api/pos/tables", "tables").Count);
            r = ApiClient.Post("/api/pos/register", new { product_key = "ABCDEFGH" }, false);
            Assert.False(r.Ok);
            Assert.Equal(403, r.Code);
            Assert.Contains("Licence", ApiClient.Field(r.Body, "message"));
        }
    }
}
