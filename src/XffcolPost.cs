/*
 * Posts one listing to the xffcol.com member area by scraping its HTML forms. LoginProc fetches
 * the login form, fills in the credentials and reports success when the reply contains the welcome
 * marker. PostHouseData then loads the listing form into the shared curPage field and calls
 * Initial to build lookups from the page scripts. It fills each table row by its label text from
 * CurrentHouseData, stores uploaded photo paths in tp fields, and submits. Success is read from
 * the reply and the member listing page; any failure text comes from GetErrorMessage's chain of
 * fallbacks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Openlab.Utils.Html;
using System.IO;
namespace HouseClient
{
    public class XffcolPost : HousePostBase
    {
        /// <summary>
        /// Prefix for log entries, so GetErrorMessage logs read like "XffcolPost.LoginProc:"
        /// followed by the page body.
        /// </summary>
        string Tag = "XffcolPost.";
        string loginUrl = "http://www.xffcol.com/huiyuan/login.asp";
        
        /// <summary>
        /// Shared form state. LoginProc, PostHouseData, Initial and UploadImages all read or
        /// replace it, so Initial and UploadImages only work after PostHouseData has loaded the
        /// listing form into it.
        /// </summary>
        HousePostWebPage curPage = null;
        /// <summary>
        /// Listing-entry page. PostHouseData and CheckLogin both load it; CurUrl is later set to it
        /// and used as referer for the script download in Initial.
        /// </summary>
        string sellUrl = "http://www.xffcol.com/huiyuan/house.asp?abc=t";

        public XffcolPost()
            : base(Encoding.GetEncoding("gb2312"))
        {

        }

        protected override void LoginProc()
        {
            // The login page is fetched first so the form's real field set and action can be
            // posted back, rather than building the request by hand.
            string body = PostHelper.DownloadString(loginUrl, loginUrl);
            if (string.IsNullOrEmpty(body))
            {
                LoginCallback(false, "请确认网络连接是否正确，并且检查服务是否打开");
                return;
            }

            curPage = HousePostWebPage.Create(body);
            curPage.SetValue("username", CurrentSiteUser.UserName);
            curPage.SetValue("password", CurrentSiteUser.Password);
            // Fixed values sent with the credentials, posted as they are.
            curPage.SetValue("x", "15");
            curPage.SetValue("y", "5");

            string actionUrl = curPage.Form.GetAttributeString("action");
            // The action attribute may be relative, so it is resolved against the login page
            // address.
            actionUrl = HousePostBase.GetContextUrl(loginUrl, actionUrl);
            PostHelper.PostForm(actionUrl, loginUrl, curPage, null, out body);

            // The same welcome marker that CheckLogin looks for is the only success signal; any
            // other reply goes to GetErrorMessage.
            if (body.Contains("欢迎您："))
            {
                LoginCallback(true, string.Empty);
            }
            else
            {
                LoginCallback(false, GetErrorMessage(body, "LoginProc"));
            }
        }

        string GetErrorMessage(string body, string flag)
        {
            // Tries sources in a fixed order and stops at the first non-empty text: the element
            // with id errormsg, a single-quoted alert, a double-quoted alert, the whole body if
            // under 50 characters, the first li with class "ab", the first div, and finally
            // StringResource.FormError.
            string errorMessage = null;
            HtmlDocument doc = HtmlDocument.Create(body);
            HtmlElement error_ele = doc.GetElementById("errormsg");
            if (error_ele != null)
            {
                errorMessage = error_ele.Text.Trim();
            }

            // The full body is logged on every call, whether or not a message is later found.
            LogManager.Error(Tag + flag + ":" + body);

            if (string.IsNullOrEmpty(errorMessage))
            {
                CrawlHelper.TrySubString(body, "alert('", "'", out errorMessage);
                if (string.IsNullOrEmpty(errorMessage))
                {
                    CrawlHelper.TrySubString(body, "alert(\"", "\"", out errorMessage);
                }

                if (string.IsNullOrEmpty(errorMessage))
                {
                    // A very short body is taken to be the message itself and returned at once,
                    // skipping the element searches.
                    if (body.Length < 50)
                    {
                        errorMessage = body;
                        return errorMessage;
                    }
                    if (string.IsNullOrEmpty(errorMessage))
                    {
                        foreach (var e in doc.GetElementsByTagName("li"))
                        {
                            if (e.CssClass == "ab")
                            {
                                errorMessage = e.Text;
                                break;
                            }
                        }
                    }

                    if (string.IsNullOrEmpty(errorMessage))
                    {
                        var divs = doc.GetElementsByTagName("div");
                        // Only the first div is examined, because of the break below: its first p
                        // if it has one, otherwise its own text with "系统消息" removed.
                        foreach (var div in divs)
                        {
                            var ps = div.GetElementsByTagName("p");
                            if (ps.Count > 0)
                            {
                                errorMessage = ps[0].Text.Trim();
                            }
                            else
                            {
                                errorMessage = div.Text.Trim().Replace("系统消息", "");
                            }
                            break;
                        }

                        if (string.IsNullOrEmpty(errorMessage))
                        {
                            errorMessage = StringResource.FormError;
                        }
                    }

                }
            }
            return errorMessage;
        }


        /// <summary>
        /// Splits the argument list of a script call such as new Array("a","b","c") into its
        /// values, taking values delimited by the quote character. For example, with
        /// args = "a","b","c" and quote '"', the first pass finds the quotes at 0 and 2 and adds a;
        /// each later pass sees a comma with nothing but blanks before the next quote, so it moves
        /// comma onto that quote and adds b, then c. The loop ends when no quote remains. Returns null for empty input.
        /// </summary>
        string[] ParseJsParam(string jsParam, char quote)
        {
            List<string> values = null;
            if (!string.IsNullOrEmpty(jsParam))
            {
                string args = null;
                // args is the text that CrawlHelper.TrySubString2 finds between "(" and ")"; all
                // index arithmetic below works on it.
                CrawlHelper.TrySubString2(jsParam, "(", ")", out args);
                values = new List<string>(4);
                int start = 0;
                int end = 0;
                int comma = 0;
                while (true)
                {
                    if (start == 0)
                    {
                        start = args.IndexOf(quote);
                        comma = args.IndexOf(',');
                    }
                    else if (start > 0)
                    {
                        end = start;
                        start = args.IndexOf(quote, end);
                        comma = args.IndexOf(',', end);
                        // When the next delimiter lies beyond the comma and only blanks surround
                        // that comma, the comma is treated as a plain separator between two
                        // delimited values, so the delimiter branch below handles the next value.
                        if (start > comma)
                        {
                            if (string.IsNullOrEmpty(args.Substring(comma + 1, start - comma - 1).Trim())
                                && string.IsNullOrEmpty(args.Substring(end, comma - end).Trim()))
                            {
                                comma = start;
                            }
                        }
                    }

                    if (comma < start && comma > end)
                    {
                        values.Add(args.Substring(end, comma - end).Trim());
                        start = comma + 1;
                    }
                    else if (start == -1)
                    {
                        if (comma > -1)
                        {
                            comma++;
                            if (args.Length > comma)
                            {
                                values.Add(args.Substring(comma));
                            }
                        }
                        break;
                    }
                    else
                    {
                        // start points at an opening delimiter; the value runs from the next
                        // character up to the following delimiter, and start is moved past the
                        // closing one.
                        start++;
                        if (start < args.Length)
                        {
                            end = args.IndexOf(quote, start);
                            if (end == -1)
                            {
                                values.Add(args.Substring(start));
                                break;
                            }
                            values.Add(args.Substring(start, end - start));
                            start = end + 1;
                        }
                        else
                        {
                            break;
                        }
                    }
                }
            }

            if (values == null)
            {
                return null;
            }

            return values.ToArray();
        }

        /// <summary>
        /// Maps each option value of the area select to its estates, each stored as (estate name,
        /// estate code).
        /// </summary>
        Dictionary<string, List<KeyValuePair<string, string>>> _dictArea = null;
        /// <summary>
        /// Maps a code from the site's district script to its name; the 所在小区 row searches it by
        /// value.
        /// </summary>
        Dictionary<string, string> _dictAreaInfo = null;

        /// <summary>
        /// Builds both lookups once per instance; later calls do nothing because _dictArea is no
        /// longer null. It reads the area field from curPage, so it must run after curPage holds
        /// the listing form.
        /// </summary>
        void Initial(string body)
        {
            if (_dictArea == null)
            {
                _dictArea = new Dictionary<string, List<KeyValuePair<string, string>>>();
                TextField f = curPage.GetFieldByName("area");
                foreach (var ele in f.Ele.GetElementsByTagName("option"))
                {
                    string value = ele.GetAttributeString("value");
                    if (!string.IsNullOrEmpty(value))
                    {
                        // Only non-empty option values become keys, so estate lines whose third
                        // value matches no option are dropped below.
                        _dictArea[value] = new List<KeyValuePair<string, string>>();
                    }
                }

                foreach (var line in body.Split('\n'))
                {
                    if (line.Contains("]=new Array("))
                    {
                        // Each estate line is read as code, name and area key, in that order; the
                        // pair is stored as (name, code) under the area key.
                        var info = ParseJsParam(line, '"');
                        if (info.Length > 0)
                        {
                            List<KeyValuePair<string, string>> items = null;
                            if (_dictArea.TryGetValue(info[2], out items))
                            {
                                items.Add(new KeyValuePair<string, string>(info[1], info[0]));
                            }
                        }
                    }
                }

                _dictAreaInfo = new Dictionary<string, string>();
                body = PostHelper.DownloadString("http://www.xffcol.com/comm/district_js.js", CurUrl);
                foreach (var line in body.Split('\n'))
                {
                    // This marker has spaces around "=", unlike the one for estate lines, matching
                    // the different source script.
                    if (line.Contains("] = new Array("))
                    {
                        // Values here are single-quoted, so ' is the delimiter, and the first
                        // value becomes the key for the second.
                        var info = ParseJsParam(line, '\'');
                        _dictAreaInfo[info[0]] = info[1];
                    }
                }
            }
        }

        public override bool CheckLogin()
        {
            return CheckLogin(sellUrl, "欢迎您：");
        }

        protected override void PostHouseData()
        {
            CurUrl = sellUrl;
            string body = PostHelper.DownloadString(CurUrl, CurUrl);

            if (string.IsNullOrEmpty(body))
            {
                PostNext("请确认网络连接是否正确，并且检查服务是否打开");
                return;
            }

            // The form page is recognised by the 所在小区 label; any other page is treated as an error
            // page.
            if (body.Contains("所在小区"))
            {
                // The listing form is the one HousePostWebPage.GetFormHtmlByIndex returns for
                // index 6 of the page; only that form's HTML is loaded into curPage.
                string pagebody = HousePostWebPage.GetFormHtmlByIndex(body, 6);
                curPage = HousePostWebPage.Create(pagebody);
                // Must follow the Create call above, since Initial reads the area field from the
                // new curPage.
                Initial(body);
                foreach (var e in curPage.Form.GetElementsByTagName("tr"))
                {
                    string title = null;
                    var tds = e.GetElementsByTagName("td");
                    if (tds.Count > 0)
                    {
                        title = tds[0].Text;
                    }
                    else
                    {
                        title = e.Text;
                    }
                    // Ordinary, no-break (U+00A0) and ideographic (U+3000) spaces are stripped, so
                    // labels padded with any of them still match the Contains checks. Each row is
                    // handled by the first branch whose label matches.
                    title = title.Replace(" ", "").Replace("\u00A0", "").Replace("\u3000", "");
                    if (title.Contains("信息类型"))
                    {
                        var es = e.GetElementsByTagName("input");
                        curPage.SelectRadioByNextText(es[0], CurrentHouseData.DataType == HouseDataType.Sale ? "出售" : "出租");
                    }
                    else if (title.Contains("区域"))
                    {
                        var es = e.GetElementsByTagName("select");
                        // The district must be selected before the lookup below, because the
                        // estate list is looked up by the select's resulting value.
                        curPage.SetSelectByText(es[0], CurrentHouseData.Wymc, 11);
                        var f = curPage.GetFieldByHtmlElement(es[0]);

                        List<KeyValuePair<string, string>> items = null;
                        if (_dictArea.TryGetValue(f.FieldValue, out items))
                        {
                            foreach (var k in items)
                            {
                                // The first estate whose name CrawlHelper.ContainsString matches
                                // against CommName wins; its code goes into the second select.
                                // With no match, that select keeps its default.
                                if (CrawlHelper.ContainsString(k.Key, CurrentHouseData.CommName))
                                {
                                    curPage.SetFieldValue(es[1], k.Value);
                                    break;
                                }
                            }
                        }

                        es = e.GetElementsByTagName("input");
                        curPage.SetFieldValue(es[0], CurrentHouseData.Address);
                    }
                    else if (title.Contains("所在小区"))
                    {
                        var es = e.GetElementsByTagName("input");
                        curPage.SetFieldValue(es[0], CurrentHouseData.AreaName);
                        string code = null;
                        // Takes the first district-script entry whose name matches AreaName; its
                        // key is written to the second input only when one is found.
                        foreach (var kv in _dictAreaInfo)
                        {
                            if (CrawlHelper.ContainsString(kv.Value, CurrentHouseData.AreaName))
                            {
                                code = kv.Key;
                                break;
                            }
                        }
                        if (!string.IsNullOrEmpty(code))
                        {
                            curPage.SetFieldValue(es[1], code);
                        }
                    }
                    else if (title.Contains("房屋关键词"))
                    {
                        var es = e.GetElementsByTagName("input");

                        if (CurrentHouseData.IsOverFiveYear)
                        {
                            // The checkbox is found by its field name, fwgjc, not by position in
                            // the row.
                            curPage.GetFieldByName("fwgjc").Checked = true;
                        }
                    }
                    else if (title.Contains("建筑面积"))
                    {
                        var es = e.GetElementsByTagName("input");
                        curPage.SetFieldValue(es[0], CurrentHouseData.BuildArea.ToString());
                        curPage.SetFieldValue(es[1], CurrentHouseData.UseArea.ToString());
                    }
                    else if (title.Contains("房型"))
                    {
                        var es = e.GetElementsByTagName("select");
                        if (es.Count > 0)
                        {
                            // GetHouseType supplies the text to select; the same row's first input
                            // takes the house age.
                            curPage.SetSelectByText(es[0], GetHouseType(), 1);

                            es = e.GetElementsByTagName("input");
                            curPage.SetFieldValue(es[0], CurrentHouseData.HouseAge.ToString());
                        }
                    }
                    else if (title.Contains("建筑类别"))
                    {
                        var es = e.GetElementsByTagName("input");
                        curPage.SetFieldValue(es[0], CurrentHouseData.Jzjg);
                        curPage.SetFieldValue(es[1], CurrentHouseData.Privilege);
                    }
                    else if (title.Contains("房屋朝向"))
                    {
                        var es = e.GetElementsByTagName("input");
                        curPage.SetFieldValue(es[0], CurrentHouseData.HouseOri);
                        // On this site the orientation row also holds the price input, so the
                        // price is set here.
                        curPage.SetFieldValue(es[1], CurrentHouseData.Price.ToString());
                    }
                    else if (title.Contains("首付"))
                    {
                        // Only sale listings get these values. For example, with Price 100, the
                        // first field gets 30, allmoney is 100 × 0.7 × 10000 = 700000, and the
                        // second field gets (int)(700000 × ratio() / 240).
                        if (CurrentHouseData.DataType == HouseDataType.Sale)
                        {
                            var es = e.GetElementsByTagName("input");
                            curPage.SetFieldValue(es[0], ((int)(CurrentHouseData.Price*0.3)).ToString());
                            double allmoney = CurrentHouseData.Price * 0.7*10000;
                            int monthlyPayment = (int)(allmoney * ratio() / 240);
                            curPage.SetFieldValue(es[1], monthlyPayment.ToString());
                        }
                    }
                    else if (title.Contains("楼高"))
                    {
                        var es = e.GetElementsByTagName("input");
                        curPage.SetFieldValue(es[0], CurrentHouseData.HouseFloor.FloorNum.ToString());
                        curPage.SetFieldValue(es[1], CurrentHouseData.HouseFloor.ProFloor.ToString());
                    }
                    else if (title.Contains("具体位置"))
                    {
                        var es = e.GetElementsByTagName("input");
                        curPage.SetFieldValue(es[0], CurrentHouseData.Address);
                    }
                    else if (title.Contains("装修情况"))
                    {
                        var es = e.GetElementsByTagName("input");
                        curPage.SetFieldValue(es[0], CurrentHouseData.FitmentType);
                    }
                    else if (title.Contains("设施情况"))
                    {
                        var es = e.GetElementsByTagName("textarea");
                        curPage.SetFieldValue(es[0], CurrentHouseData.RentData.HouseHaveString);
                    }
                    else if (title.Contains("信息备注"))
                    {
                        var es = e.GetElementsByTagName("textarea");
                        // The remarks are cut by CrawlHelper.SubString to 100.
                        curPage.SetFieldValue(es[0], CrawlHelper.SubString(CurrentHouseData.ContentText, 100));
                    }
                    else if (title.Contains("姓名"))
                    {
                        var es = e.GetElementsByTagName("input");
                        curPage.SetFieldValue(es[0], DisplayName);
                    }
                    else if (title.Contains("联系电话"))
                    {
                        var es = e.GetElementsByTagName("input");
                        curPage.SetFieldValue(es[0], MobileNo);
                    }
                }

                // Photos are uploaded before submitting, because UploadImages writes their paths
                // into curPage's tp fields.
                UploadImages();

                string actionUrl = curPage.Form.GetAttributeString("action");
                if (actionUrl.StartsWith("?"))
                {
                    if (!CurUrl.Contains("?"))
                    {
                        actionUrl = CurUrl + actionUrl;
                    }
                    else
                    {
                        actionUrl = CurUrl.Substring(0, CurUrl.IndexOf('?')) + actionUrl;
                    }
                }
                else
                {
                    actionUrl = HousePostBase.GetContextUrl(CurUrl, actionUrl);
                }
                // Waits 12 seconds before submitting.
                System.Threading.Thread.Sleep(12000);
                // The submit entry is removed and added again with a fixed value, so exactly one
                // Submit value is posted.
                curPage.Remove("Submit");
                curPage.SetValue("Submit", "OK，我要发布");
                PostHelper.PostForm(actionUrl, CurUrl, curPage, null, out body);

                if (body.Contains("成功"))
                {
                    string houseUrl = null;
                    string houseID = null;

                    // The new listing's link is read from the member listing page; the first
                    // anchor whose href contains /html/ is taken as the new one.
                    CurUrl = "http://www.xffcol.com/huiyuan/house.asp";
                    body = PostHelper.DownloadString(CurUrl, CurUrl);
                    var doc = HtmlDocument.Create(body);
                    foreach (var ele in doc.GetElementsByTagName("a"))
                    {
                        string href = ele.GetAttributeString("href");
                        if (href.Contains("/html/"))
                        {
                            houseUrl = GetContextUrl(CurUrl, href);
                            // The id is what HouseIdHelper.Substring extracts from the href
                            // between '/' and '.'.
                            houseID = HouseIdHelper.Substring(href, '/', '.');
                            break;
                        }
                    }

                    // If no /html/ link is found, success is still reported, with a null url and
                    // id.
                    ItemPostStop(HousePostStatus.Create(true,houseUrl,houseID));
                    return;
                }

                PostNext(GetErrorMessage(body, "PostHouseData 2"));
            }
            else
            {
                PostNext(GetErrorMessage(body, "PostHouseData"));
            }
        }

        void UploadImages()
        {
            // Only the first four images are sent, matching the fields tp1 to tp4.
            List<HouseImage> imgs = CurrentHouseData.AllImages;
            if (imgs.Count > 4)
            {
                imgs = imgs.GetRange(0, 4);
            }
            string url = "/fangchan_fangchan/kindeditor/asp/upload_json.asp?dir=image";
            url = GetContextUrl(CurUrl, url);
            int index = 1;
            foreach (var img in imgs)
            {
                // Each image is posted as the imgFile field with type image/jpeg; the reply is
                // read as text.
                string upbody = UploadImage(img, null, null, url, CurUrl, "imgFile", "image/jpeg");
                string imageUrl = null;
                if (CrawlHelper.TrySubString(upbody, "url\":\"", "\"", out imageUrl))
                {
                    // Relative prefixes are cut at the last "..". For example,
                    // ..\/..\/upload\/a.jpg has its last ".." at 4, leaving \/upload\/a.jpg, which
                    // the Replace below turns into /upload/a.jpg.
                    if (imageUrl.LastIndexOf("..") > 0)
                    {
                        imageUrl = imageUrl.Substring(imageUrl.LastIndexOf("..") + 2);
                    }
                    curPage.SetValue("tp" + index.ToString(), imageUrl.Replace("\\/", "/"));
                    // The index advances only on a parsed reply, so stored paths always fill tp1,
                    // tp2 and so on without gaps.
                    index++;
                }
            }
        }

        double ratio()
        {
            // n is 240 periods and i is the per-period value added to 1 to form R; the result is
            // n times the annuity factor, so the 70% amount in the 首付 row times it, divided by
            // 240, is the monthly payment.
            double n = 20.0 * 12.0;
            double i = 0.005458333333333333;
            double R = (1 + i);
            return n * i * power(R, n) / (power(R, n) - 1);
        }

        /// <summary>
        /// Multiplies s into p n times, so it returns s to the power n; for n of 0 or less it
        /// returns 1.
        /// </summary>
        double power(double s, double n)
        {
            double p = 1;
            for (int i = 0; i < n; i++)
            {
                p = p * s;
            }
            return p;
        }

        /// <summary>
        /// 房屋类型
        /// </summary>
        /// <returns>一室的 一室 一室一厅 两种</returns>
        string GetHouseType()
        {
            // The listing's own subtype name is both the early result and the fallback when no
            // room rule below applies.
            string type = CurrentHouseData.SubTypeName;
            HouseType ht = CurrentHouseData.HouseType;
            // Any non-default subtype returns its name directly, so the room mapping is used only
            // for the default subtype.
            if (CurrentHouseData.SubType != default(HouseDataSubType))
            {
                return type;
            }

            // Maps room and hall counts to the site's select texts. For example, 2 rooms and 1
            // hall give 二室一厅, and 3 rooms and 4 halls give 三室三厅.
            if (ht.RoomCount == 1)
            {
                if (ht.OfficeCount == 0)
                {
                    type = "一室";
                }
                else
                {
                    // One room with any number of halls maps to 一室一厅.
                    type = "一室一厅";
                }
            }
            else if (ht.RoomCount == 2)
            {
                if (ht.OfficeCount < 1)
                {
                    type = "二室";
                }
                else if (ht.OfficeCount < 2)
                {
                    type = "二室一厅";
                }
                else
                {
                    type = "二室二厅";
                }
            }
            else if (ht.RoomCount == 3)
            {
                if (ht.OfficeCount < 1)
                {
                    type = "三室";
                }
                else if (ht.OfficeCount < 2)
                {
                    type = "三室一厅";
                }
                else if (ht.OfficeCount == 2)
                {
                    type = "三室二厅";
                }
                else
                {
                    type = "三室三厅";
                }
            }
            else if (ht.RoomCount >= 4)
            {
                // Four or more rooms with fewer than two halls, including none, map to 四室一厅.
                if (ht.OfficeCount < 2)
                {
                    type = "四室一厅";
                }
                else if (ht.OfficeCount == 2)
                {
                    type = "四室二厅";
                }
                else
                {
                    type = "四室三厅";
                }
            }
            // A room count of zero or less matches no branch and keeps SubTypeName.
            return type;
        }
    }
}
