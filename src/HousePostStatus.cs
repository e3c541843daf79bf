namespace HouseClient
{
    /// <summary>
    /// How posting one listing ended: the new listing's url and id, or the site's message.
    /// </summary>
    public class HousePostStatus
    {
        public bool Success { get; private set; }

        public string Url { get; private set; }

        public string HouseId { get; private set; }

        public string Message { get; set; }

        public static HousePostStatus Create(bool success, string url, string houseId)
        {
            return new HousePostStatus { Success = success, Url = url, HouseId = houseId };
        }
    }
}
