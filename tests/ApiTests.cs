using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace SelroDex {
    public class ApiTests {
        static string Keywords(int n) {
            return "{\"success\":true,\"data\":{\"collectedAt\":\"2026-12-14T03:04:05Z\",\"keywords\":["
                + String.Join(",", Enumerable.Range(1, n).Reverse().Select(i => "{\"keywordId\":\"k" + i + "\",\"keyword\":\"w" + i + "\",\"rank\":" + i
                    + (i == 2 ? "" : ",\"state\":\"up\"") + "}")) + "]}}";
        }

        [Fact]
        public void Fetch_orders_by_rank_keeps_ten_and_defaults_state() {
            Settings.Set("api", Help.Serve(c => c.Request.HttpMethod == "POST" ? "{\"data\":{\"authToken\":\"t\"}}" : Keywords(12)));
            DateTime? at;
            List<KeywordItem> r = Api.Fetch(out at);
            Assert.Equal(Enumerable.Range(1, 10), r.Select(k => k.Rank));
            Assert.Equal("w1", r[0].Keyword);
            Assert.Equal("k1", r[0].Id);
            Assert.Equal("UP", r[0].State);
            Assert.Equal("STEADY", r[1].State);
            Assert.Equal(new DateTime(2026, 12, 14, 3, 4, 5, DateTimeKind.Utc).ToLocalTime(), at);
        }

        [Fact]
        public void Fetch_throws_on_failure_and_on_an_empty_list() {
            foreach (string body in new[] { "{\"success\":false,\"data\":{}}", Keywords(0) }) {
                Settings.Set("api", Help.Serve(c => c.Request.HttpMethod == "POST" ? "{\"data\":{\"authToken\":\"t\"}}" : body));
                DateTime? at;
                Assert.ThrowsAny<Exception>(() => Api.Fetch(out at));
            }
        }

        [Fact]
        public void Fetch_after_401_asks_one_new_session() {
            int sessions = 0;
            Settings.Set("token", "old");
            Settings.Set("api", Help.Serve(c => {
                if (c.Request.HttpMethod == "POST") { sessions++; return "{\"data\":{\"authToken\":\"new\"}}"; }
                if (c.Request.Headers["Authorization"] == "Bearer new") return Keywords(3);
                c.Response.StatusCode = 401;
                return "{}";
            }));
            DateTime? at;
            Assert.Equal(3, Api.Fetch(out at).Count);
            Assert.Equal(1, sessions);
            Assert.Equal("new", Settings.Get("token", ""));
        }
    }
}
