/*
 * Maps each product to the host years it can be installed for, and checks a product and year pair
 * against that list.
 */
using System.Collections.Generic;
using System.Linq;

namespace SoftInstaller.Shared;

public static class ProductHostYears
{
    private static readonly HostYear[] CadYears =
    [
        HostYear.R20,
        HostYear.R21,
        HostYear.R22,
        HostYear.R23,
        HostYear.R24,
        HostYear.R25,
        HostYear.R26,
    ];

    public static IReadOnlyList<HostYear> For(Product product)
    {
        // Unknown product values get an empty list, so IsSupported returns false for them.
        return product switch
        {
            Product.Revit or Product.Navisworks or Product.Tekla => CadYears,
            Product.WindowsServer => [HostYear.None],
            _ => []
        };
    }

    public static bool IsSupported(Product product, HostYear hostYear)
    {
        return For(product).Contains(hostYear);
    }
}
