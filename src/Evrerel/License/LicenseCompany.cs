/*
 * One entry of the JSON array held in a licence's Company text.
 */
namespace Evrerel.License;

public class LicenseCompany
{
    public string Code { get; set; }

    public string Name { get; set; }

    public string ShortName { get; set; }
}
