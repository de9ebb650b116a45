namespace Avalonia.Common
{
    // Counts the requests sent to Amazon S3, by kind
    public class AmazonStats
    {
        public static int Count_Gets = 0;
        public static int Count_List = 0;
        public static int Count_Puts = 0;
        public static int Count_Delete = 0;
    }
}
