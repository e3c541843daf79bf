/*
 * Runs the house poster against a local web site built in-process. SiteFixture starts that site on
 * a loopback port and points the process-wide default HttpClient proxy at it, so the poster's
 * requests reach it. The poster tests then check what the site recorded, or the refusal message it
 * sent back. HousePostWebPageTests parses form HTML offline and checks which values a submit would
 * send.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using HouseClient;
using Microsoft.AspNetCore.Builder;
using Xunit;
using XffcolSite;

namespace HouseClient.Tests
{
    /// <summary>
    /// The stand-in site on a free loopback port, set as the proxy of every poster, as
    /// http_proxy does for a run.
    /// </summary>
    public class SiteFixture : IDisposable
    {
        public readonly Site Site = new Site();
        readonly WebApplication app;

        public SiteFixture()
        {
            // Port 0 lets the operating system pick a free port. The user and password given here
            // are the only login the site accepts, and Poster relies on them.
            app = Site.Build(new[] { "--urls", "http://127.0.0.1:0", "--user", "demo", "--password", "secret" });
            // Blocks until the server is listening, because neither a constructor nor Dispose can
            // await. The address read on the next line depends on the server having started.
            app.StartAsync().Wait();
            // Changes the proxy for every HttpClient in the process that uses the default proxy,
            // not just the poster's. It must run after start so the address carries the port that
            // was actually bound.
            HttpClient.DefaultProxy = new WebProxy(app.Urls.First());
        }

        public void Dispose()
        {
            app.StopAsync().Wait();
        }
    }

    /// <summary>
    /// xUnit builds one SiteFixture for all classes in this collection and does not run them in
    /// parallel, so they share one server and one proxy setting.
    /// </summary>
    [CollectionDefinition("site")]
    public class SiteCollection : ICollectionFixture<SiteFixture>
    {
    }

    [Collection("site")]
    public class XffcolPostTests
    {
        readonly SiteFixture fixture;

        public XffcolPostTests(SiteFixture fixture)
        {
            this.fixture = fixture;
        }

        static XffcolPost Poster(string password)
        {
            return new XffcolPost
            {
                CurrentSiteUser = new SiteUser { UserName = "demo", Password = password },
                DisplayName = "张先生",
                MobileNo = "13800138000"
            };
        }

        static HouseData Listing()
        {
            return new HouseData
            {
                Wymc = "西湖",
                CommName = "文鼎苑",
                AreaName = "文教",
                Address = "文一路88号",
                IsOverFiveYear = true,
                HouseType = new HouseType { RoomCount = 2, OfficeCount = 1 },
                BuildArea = 89.5,
                Price = 100,
                HouseFloor = new HouseFloor { FloorNum = 6, ProFloor = 3 },
                ContentText = new string('好', 120)
            };
        }

        [Fact]
        public void LoginSucceedsOrGivesSiteMessage()
        {
            // The same out variable is reused, so only the failed login's message is checked.
            Assert.True(Poster("secret").Login(out string message));
            Assert.False(Poster("wrong").Login(out message));
            Assert.Equal("用户名或密码错误，请重新输入", message);
        }

        [Fact]
        public void CheckLoginIsTrueOnlyAfterLogin()
        {
            var poster = Poster("secret");
            // A new poster reports not logged in before any Login call.
            Assert.False(poster.CheckLogin());
            poster.Login(out _);
            Assert.True(poster.CheckLogin());
        }

        [Fact]
        public void PostFillsEveryRowAndUploadsFourPhotos()
        {
            var poster = Poster("secret");
            poster.Login(out _);
            var data = Listing();
            // Five images are added, but only tp1 to tp4 exist in the posted form, so at most four
            // can be uploaded.
            for (int i = 0; i < 5; i++)
            {
                string file = Path.Combine(Path.GetTempPath(), "xffcol-test-" + i + ".jpg");
                // The third byte makes each file's content differ.
                File.WriteAllBytes(file, new byte[] { 0xFF, 0xD8, (byte)i });
                data.AllImages.Add(new HouseImage { FilePath = file });
            }

            var status = poster.Post(data);

            Assert.True(status.Success, status.Message);
            // The URL shape is checked even though the site runs locally; the proxy sends the real
            // host name to it.
            Assert.Equal("http://www.xffcol.com/html/" + status.HouseId + ".html", status.Url);
            var posted = fixture.Site.Listings[int.Parse(status.HouseId)];
            var expected = new Dictionary<string, string>
            {
                { "lx", "1" }, { "area", "01" }, { "xq", "1002" }, { "dz", "文一路88号" }, { "xqmc", "文教" },
                { "xqdm", "11" }, { "fwgjc", "1" }, { "jzmj", "89.5" }, { "fx", "二室一厅" }, { "jg", "100" },
                { "sf", "30" }, { "yg", "5239" }, { "zlc", "6" }, { "szlc", "3" }, { "bz", new string('好', 100) },
                { "xm", "张先生" }, { "dh", "13800138000" }, { "Submit", "OK，我要发布" }
            };
            // Projects the posted form onto the expected keys, so extra fields such as the photos
            // are ignored here. A missing key throws instead of failing the assertion.
            Assert.Equal(expected, expected.ToDictionary(kv => kv.Key, kv => posted[kv.Key]));
            var photos = new[] { posted["tp1"], posted["tp2"], posted["tp3"], posted["tp4"] };
            Assert.All(photos, p => Assert.Matches("^/upload/[0-9]+\\.jpg$", p));
            // Four distinct paths show that each upload was stored separately.
            Assert.Equal(4, photos.Distinct().Count());
        }

        [Fact]
        public void PostRefusedGivesSiteMessage()
        {
            // This poster never logs in, so the site refuses the post and its message comes back
            // in Status.
            var status = Poster("secret").Post(Listing());
            Assert.False(status.Success);
            Assert.Equal("您还没有登录，请先登录会员中心", status.Message);

            var poster = Poster("secret");
            poster.MobileNo = string.Empty;
            poster.Login(out _);
            status = poster.Post(Listing());
            Assert.False(status.Success);
            Assert.Equal("请填写联系电话", status.Message);
        }
    }

    public class HousePostWebPageTests
    {
        [Fact]
        public void ReadsFormAndSelectsByOptionAndRadioText()
        {
            string html = "<form action=\"s\"></form><form action=\"a\"><input type=\"radio\" name=\"lx\" value=\"1\" checked>出售 "
                + "<input type=\"radio\" name=\"lx\" value=\"2\">出租<input type=\"checkbox\" name=\"c\" value=\"1\">"
                + "<input type=\"checkbox\" name=\"d\" checked><input name=\"t\" value=\"a&amp;b\"><input type=\"hidden\" name=\"h\">"
                + "<select name=\"s\"><option value=\"1\">西湖区<option value=\"2\" selected>上城区</select>"
                + "<select name=\"k\"><option>一室<option>一室一厅</select><textarea name=\"m\">备注</textarea></form>";
            // Index 1 picks the second form, so the first, empty form is skipped.
            var page = HousePostWebPage.Create(HousePostWebPage.GetFormHtmlByIndex(html, 1));
            // The unchecked checkbox c is left out. Checkbox d has no value, so it sends "on". The
            // entity in t is decoded. Select k has no option values, so it sends the text of its
            // first option.
            Assert.Equal(new Dictionary<string, string> { { "lx", "1" }, { "d", "on" }, { "t", "a&b" }, { "h", "" }, { "s", "2" }, { "k", "一室" }, { "m", "备注" } },
                page.GetPostValues());

            var s = page.GetFieldByName("s").Ele;
            var k = page.GetFieldByName("k").Ele;
            // The lx radio whose following text is 出租 becomes the checked one, so lx changes from
            // "1" to "2".
            page.SelectRadioByNextText(page.GetFieldByName("lx").Ele, "出租");
            // With 1 as the third argument, the partial text 西湖 leaves the selection at "2". With
            // 11 (below), it selects 西湖区 instead.
            page.SetSelectByText(s, "西湖", 1);
            Assert.Equal("2", page.GetFieldByName("s").FieldValue);
            page.SetSelectByText(s, "西湖", 11);
            // The exact text 一室一厅 wins over the shorter option 一室, which is a prefix of it.
            page.SetSelectByText(k, "一室一厅", 11);
            Assert.Equal(new Dictionary<string, string> { { "lx", "2" }, { "d", "on" }, { "t", "a&b" }, { "h", "" }, { "s", "1" }, { "k", "一室一厅" }, { "m", "备注" } },
                page.GetPostValues());
        }
    }
}
