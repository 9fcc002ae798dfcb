/*
 * Answers GET on the root route and on ping with the server clock, for reachability checks and
 * time comparison.
 */
using System;
using System.Web.Http;

namespace Docker.Service.HttpAPI
{
    public class PingController : ApiController
    {
        public class PingResponse
        {
            public long ServerTime; // time in nanoseconds since Unix epoch
        }

        [HttpGet]
        [Route("")]
        [Route("ping")]
        public IHttpActionResult Ping()
        {
            // Precision stays at milliseconds: 1,234 ms becomes 1,234,000,000 ns.
            return Ok(new PingResponse
            {
                ServerTime = DateTimeOffset.Now.ToUnixTimeMilliseconds() * 1000 * 1000 // milliseconds to nanoseconds
            });
        }
    }
}
