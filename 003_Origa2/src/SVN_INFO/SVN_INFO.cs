/*
 * Compile-time revision constants; AboutWindow shows SVN_REVISION_DATE as its Generated row.
 */
namespace SVN_INFO
{
    public class SVN_Info
    {
        public const int SVN_REVISION_NUMBER = 88;
        public const string SVN_REVISION = "1.0.0.88";
        public const bool MODIFICATION_FOUND = true;
        public const string SVN_REVISION_DATE = "2017/03/01 20:59:50";
    }
}
