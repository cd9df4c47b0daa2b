/*
 * Company name, program name and company link, kept as compile-time constants.
 */
namespace ScanOVAL.Model
{
    public class SettingsConsts
    {
        public const string COMPANY_NAME = "LORMENEX-SOFT";
        public const string PROGRAM_NAME = "ScanOVAL";
        public const string COMPANY_LINK = @"http://www.selvarix-soft.ru/";
    }
}
