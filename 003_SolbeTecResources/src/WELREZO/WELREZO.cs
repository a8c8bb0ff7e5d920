using GMSCLibrary;
using GMSCLibrary.Templates;

namespace SolbeTec.Resources.WELREZO
{
}
