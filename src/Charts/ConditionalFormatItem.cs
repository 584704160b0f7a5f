/*
 * Holds one conditional format rule as two strings, a formula and a color.
 */
namespace QuaneVo.Api.Charts
{
    public class ConditionalFormatItem
    {
        public string formula;
        public string color;
    }
}
