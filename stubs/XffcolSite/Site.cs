/*
 * Stand-in for the xffcol.com site, which can't be reached from here: its member login, listing
 * form, district script, photo upload and the member's listings, kept in memory. Everything it
 * serves and reads is gb2312, as on the real site. Clients reach it as their HTTP proxy
 * (http_proxy), so their URLs keep the real host name; it routes by path alone.
 * Start: dotnet run --project stubs/XffcolSite -- --urls http://127.0.0.1:5080 --user NAME --password PASSWORD
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
namespace XffcolSite
{
    public class Site
    {
        static readonly Encoding Gb2312 = GetGb2312();
        static readonly string[][] Areas = { new[] { "01", "西湖区" }, new[] { "02", "上城区" }, new[] { "03", "拱墅区" } };
        static readonly string[][] Estates =
        {
            new[] { "1001", "翠苑一区", "01" }, new[] { "1002", "文鼎苑", "01" },
            new[] { "2001", "清波小区", "02" }, new[] { "3001", "大关苑", "03" }
        };
        static readonly string[][] Districts = { new[] { "11", "文教区" }, new[] { "12", "湖滨" }, new[] { "13", "大关" } };
        static readonly string[] HouseTypes =
        {
            "一室", "一室一厅", "二室", "二室一厅", "二室二厅", "三室", "三室一厅", "三室二厅", "三室三厅",
            "四室一厅", "四室二厅", "四室三厅", "别墅", "写字楼", "商铺"
        };

        readonly object sync = new object();
        readonly HashSet<string> sessions = new HashSet<string>();
        readonly Dictionary<string, byte[]> uploads = new Dictionary<string, byte[]>();

        /// <summary>
        /// The member's listings by id, each as the fields it was posted with.
        /// </summary>
        public readonly SortedDictionary<int, Dictionary<string, string>> Listings = new SortedDictionary<int, Dictionary<string, string>>();

        static Encoding GetGb2312()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            return Encoding.GetEncoding("gb2312");
        }

        public static void Main(string[] args)
        {
            new Site().Build(args).Run();
        }

        public WebApplication Build(string[] args)
        {
            var app = WebApplication.CreateBuilder(args).Build();
            string user = app.Configuration["user"];
            string password = app.Configuration["password"];

            app.MapGet("/huiyuan/login.asp", () => Page("<form method=\"post\" action=\"chklogin.asp\">用户名：<input name=\"username\"> "
                + "密码：<input type=\"password\" name=\"password\"> <input type=\"image\" src=\"/images/dl.gif\"></form>"));
            app.MapPost("/huiyuan/chklogin.asp", async (HttpContext ctx) =>
            {
                var form = await ReadForm(ctx.Request);
                if (string.IsNullOrEmpty(form["username"]) || form["username"] != user || form["password"] != password)
                {
                    return Alert("用户名或密码错误，请重新输入");
                }
                string sid = Guid.NewGuid().ToString("N");
                lock (sync)
                {
                    sessions.Add(sid);
                }
                ctx.Response.Cookies.Append("ASPSESSIONID", sid);
                return Page("欢迎您：" + user + " <a href=\"house.asp?abc=t\">发布房源</a> <a href=\"house.asp\">我的房源</a>");
            });
            app.MapGet("/huiyuan/house.asp", (HttpContext ctx) =>
            {
                if (!LoggedIn(ctx))
                {
                    return Alert("您还没有登录，请先登录会员中心");
                }
                if (ctx.Request.Query["abc"] == "t")
                {
                    return Page("欢迎您：" + user + ListingForm());
                }
                lock (sync)
                {
                    return Page("欢迎您：" + user + "<ul>" + string.Concat(Listings.Reverse().Select(l =>
                        "<li><a href=\"/html/" + l.Key + ".html\">" + Encode(l.Value.GetValueOrDefault("xqmc") + " " + l.Value.GetValueOrDefault("fx")) + "</a></li>")) + "</ul>");
                }
            });
            app.MapPost("/huiyuan/house.asp", async (HttpContext ctx) =>
            {
                if (!LoggedIn(ctx))
                {
                    return Alert("您还没有登录，请先登录会员中心");
                }
                var form = await ReadForm(ctx.Request);
                if (string.IsNullOrEmpty(form["jg"]))
                {
                    return Alert("请填写价格");
                }
                if (string.IsNullOrEmpty(form["dh"]))
                {
                    return Alert("请填写联系电话");
                }
                lock (sync)
                {
                    Listings.Add(10001 + Listings.Count, form.AllKeys.Where(k => k != null).ToDictionary(k => k, k => form[k]));
                }
                return Page("<script>alert('房源发布成功');location.href='house.asp';</script>发布成功");
            });
            app.MapGet("/comm/district_js.js", () => Results.Bytes(Gb2312.GetBytes(string.Concat(Districts.Select((d, i) =>
                "dis[" + i + "] = new Array('" + d[0] + "','" + d[1] + "');\n"))), "application/x-javascript; charset=gb2312"));
            app.MapPost("/fangchan_fangchan/kindeditor/asp/upload_json.asp", async (HttpContext ctx) =>
            {
                var file = (await ctx.Request.ReadFormAsync()).Files["imgFile"];
                if (file == null || file.Length == 0)
                {
                    return Page("{\"error\":1,\"message\":\"请选择文件\"}");
                }
                var data = new MemoryStream();
                await file.CopyToAsync(data);
                string name;
                lock (sync)
                {
                    name = (uploads.Count + 1) + Path.GetExtension(file.FileName);
                    uploads[name] = data.ToArray();
                }
                return Page("{\"error\":0,\"url\":\"..\\/..\\/upload\\/" + name + "\"}");
            });
            app.MapGet("/upload/{name}", (string name) =>
            {
                lock (sync)
                {
                    return uploads.TryGetValue(name, out var data) ? Results.Bytes(data, "image/jpeg") : Results.NotFound();
                }
            });
            app.MapGet("/html/{id:int}.html", (int id) =>
            {
                lock (sync)
                {
                    if (!Listings.TryGetValue(id, out var listing))
                    {
                        return Results.NotFound();
                    }
                    return Page("<h1>房源 " + id + "</h1><table>" + string.Concat(listing.Select(kv => "<tr><th>" + Encode(kv.Key) + "</th><td>"
                        + (kv.Key.StartsWith("tp") && kv.Value != "" ? "<img src=\"" + Encode(kv.Value) + "\">" : "") + Encode(kv.Value) + "</td></tr>")) + "</table>");
                }
            });
            return app;
        }

        bool LoggedIn(HttpContext ctx)
        {
            lock (sync)
            {
                return sessions.Contains(ctx.Request.Cookies["ASPSESSIONID"] ?? string.Empty);
            }
        }

        static string ListingForm()
        {
            string Options(IEnumerable<string[]> items)
            {
                return string.Concat(items.Select(i => "<option value=\"" + i[0] + "\">" + i[1] + "</option>"));
            }
            string Row(string label, string cells)
            {
                return "<tr><td>" + label + "</td><td>" + cells + "</td></tr>\n";
            }
            return string.Concat(Enumerable.Range(1, 6).Select(i => "<form action=\"/search.asp\"><input name=\"key" + i + "\"></form>"))
                + "<form name=\"form1\" method=\"post\" action=\"?action=save\"><table>\n"
                + Row("信息类型：", "<input type=\"radio\" name=\"lx\" value=\"1\" checked>出售 <input type=\"radio\" name=\"lx\" value=\"2\">出租")
                + Row("区\u3000域：", "<select name=\"area\"><option value=\"\">请选择</option>" + Options(Areas) + "</select>"
                    + "<select name=\"xq\"><option value=\"\">选择小区</option>" + Options(Estates) + "</select> 地址：<input name=\"dz\">")
                + Row("所在小区：", "<input name=\"xqmc\"> <input type=\"hidden\" name=\"xqdm\">")
                + Row("房屋关键词：", "<input type=\"checkbox\" name=\"fwgjc\" value=\"1\">满五年")
                + Row("建筑面积：", "<input name=\"jzmj\">平方米 使用面积：<input name=\"symj\">平方米")
                + Row("房&nbsp;&nbsp;型：", "<select name=\"fx\">" + Options(HouseTypes.Select(t => new[] { t, t })) + "</select> 房龄：<input name=\"fl\">年")
                + Row("建筑类别：", "<input name=\"jzlb\"> 产权：<input name=\"cq\">")
                + Row("房屋朝向：", "<input name=\"cx\"> 价格：<input name=\"jg\">万元")
                + Row("首付：", "<input name=\"sf\">万元 月供：<input name=\"yg\">元")
                + Row("楼高：", "共<input name=\"zlc\">层 第<input name=\"szlc\">层")
                + Row("具体位置：", "<input name=\"wz\">")
                + Row("装修情况：", "<input name=\"zx\">")
                + Row("设施情况：", "<textarea name=\"ss\"></textarea>")
                + Row("信息备注：", "<textarea name=\"bz\"></textarea>")
                + Row("姓名：", "<input name=\"xm\">")
                + Row("联系电话：", "<input name=\"dh\">")
                + Row("", string.Concat(Enumerable.Range(1, 4).Select(i => "<input type=\"hidden\" name=\"tp" + i + "\">"))
                    + "<input type=\"submit\" name=\"Submit\" value=\"发布\">")
                + "</table></form>\n<script>\nvar xq=new Array();\n"
                + string.Concat(Estates.Select((e, i) => "xq[" + i + "]=new Array(\"" + e[0] + "\",\"" + e[1] + "\",\"" + e[2] + "\");\n")) + "</script>";
        }

        static async Task<NameValueCollection> ReadForm(HttpRequest request)
        {
            using (var reader = new StreamReader(request.Body, Encoding.Latin1))
            {
                return HttpUtility.ParseQueryString(await reader.ReadToEndAsync(), Gb2312);
            }
        }

        static string Encode(string s)
        {
            return WebUtility.HtmlEncode(s);
        }

        static IResult Alert(string message)
        {
            return Page("<script>alert('" + message + "');history.back();</script>");
        }

        static IResult Page(string html)
        {
            return Results.Bytes(Gb2312.GetBytes("<html><head><meta charset=\"gb2312\"></head><body>" + html + "</body></html>"), "text/html; charset=gb2312");
        }
    }
}
