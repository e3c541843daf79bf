using System.Collections.Generic;
namespace HouseClient
{
    public enum HouseDataType
    {
        Sale,
        Rent
    }

    /// <summary>
    /// Kind of property; the default is a plain flat, whose house type is read from its rooms.
    /// </summary>
    public enum HouseDataSubType
    {
        Flat,
        Villa,
        Office,
        Shop
    }

    /// <summary>
    /// One listing to post.
    /// </summary>
    public class HouseData
    {
        public HouseDataType DataType { get; set; }

        public HouseDataSubType SubType { get; set; }

        public string SubTypeName { get; set; }

        public HouseType HouseType { get; set; } = new HouseType();

        /// <summary>
        /// 区域: the district.
        /// </summary>
        public string Wymc { get; set; }

        /// <summary>
        /// The estate (小区) name.
        /// </summary>
        public string CommName { get; set; }

        public string AreaName { get; set; }

        public string Address { get; set; }

        public bool IsOverFiveYear { get; set; }

        public double BuildArea { get; set; }

        public double UseArea { get; set; }

        public int HouseAge { get; set; }

        /// <summary>
        /// 建筑结构 (building type).
        /// </summary>
        public string Jzjg { get; set; }

        /// <summary>
        /// 产权 (ownership).
        /// </summary>
        public string Privilege { get; set; }

        public string HouseOri { get; set; }

        /// <summary>
        /// Price in 万元.
        /// </summary>
        public double Price { get; set; }

        public HouseFloor HouseFloor { get; set; } = new HouseFloor();

        public string FitmentType { get; set; }

        public RentData RentData { get; set; } = new RentData();

        public string ContentText { get; set; }

        public List<HouseImage> AllImages { get; set; } = new List<HouseImage>();
    }

    public class HouseType
    {
        public int RoomCount { get; set; }

        /// <summary>
        /// Number of halls (厅).
        /// </summary>
        public int OfficeCount { get; set; }
    }

    public class HouseFloor
    {
        /// <summary>
        /// Floors of the building.
        /// </summary>
        public int FloorNum { get; set; }

        /// <summary>
        /// The floor the flat is on.
        /// </summary>
        public int ProFloor { get; set; }
    }

    public class RentData
    {
        /// <summary>
        /// The facilities the house has, as text.
        /// </summary>
        public string HouseHaveString { get; set; }
    }

    /// <summary>
    /// A photo file on disk.
    /// </summary>
    public class HouseImage
    {
        public string FilePath { get; set; }
    }

    public class SiteUser
    {
        public string UserName { get; set; }

        public string Password { get; set; }
    }
}
