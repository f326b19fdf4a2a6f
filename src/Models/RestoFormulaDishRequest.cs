/*
 * Models dish formulas: a dish name with its items, each a quantity of a named inventory item in a
 * unit, and a request that lists dish names.
 */
using System.Collections.Generic;

namespace Ralvelia.Models
{
    public class RestoFormulaDishDto
    {
        public string dishName { get; set; } = string.Empty;
        public List<RestoFormulaDishItemDto> formulaItems { get; set; } = [];
    }

    public class RestoFormulaDishItemDto
    {
        public double quantity { get; set; }
        public string inventoryName { get; set; } = string.Empty;
        public string unit { get; set; } = string.Empty;
    }

    public class RestoFormulaDishRequest
    {
        public List<string> dishNames { get; set; } = [];
    }
}
