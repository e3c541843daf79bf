// Logs in to the site's member area, checks the session and posts one sale listing.
// Usage: Example USER PASSWORD CONTACT_NAME PHONE [PHOTO ...]
using System;
using System.Linq;
using HouseClient;

// Fewer than four arguments throw at args before any request; the user name and password are for
// the login, and the contact name and phone are written into the listing.
var poster = new XffcolPost
{
    CurrentSiteUser = new SiteUser { UserName = args[0], Password = args[1] },
    DisplayName = args[2],
    MobileNo = args[3]
};
// Login and Post below run on this same poster, so the listing is sent with the session cookies
// that this login leaves in it.
bool loggedIn = poster.Login(out string message);
Console.WriteLine("登录：" + (loggedIn ? "成功" : "失败 " + message));
Console.WriteLine("已登录：" + poster.CheckLogin());

// Every argument after the fourth becomes one photo path, so with exactly four arguments the
// listing goes without photos.
var data = new HouseData
{
    DataType = HouseDataType.Sale,
    Wymc = "西湖",
    CommName = "文鼎苑",
    AreaName = "文教区",
    Address = "文一路88号",
    IsOverFiveYear = true,
    HouseType = new HouseType { RoomCount = 2, OfficeCount = 1 },
    BuildArea = 89.5,
    UseArea = 72,
    HouseAge = 8,
    Jzjg = "多层",
    Privilege = "商品房",
    HouseOri = "南北",
    Price = 260,
    HouseFloor = new HouseFloor { FloorNum = 6, ProFloor = 3 },
    FitmentType = "精装修",
    RentData = new RentData { HouseHaveString = "水电煤气齐全" },
    ContentText = "南北通透，近地铁，满五年，随时看房。",
    AllImages = args.Skip(4).Select(f => new HouseImage { FilePath = f }).ToList()
};
var status = poster.Post(data);
Console.WriteLine(status.Success ? "发布成功：" + status.Url + " 编号 " + status.HouseId : "发布失败：" + status.Message);
