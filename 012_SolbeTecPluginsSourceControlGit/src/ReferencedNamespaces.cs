// Namespaces that using-directives in this part name and that hold nothing it uses. Declaring
// them (empty) lets those directives stand unchanged.
namespace SolbeTec.Core.Gadgets { }
namespace SolbeTec.Utils { }
