using GMSCLibrary;
using SolbeTec.Inspector;
using SolbeTec.Events;

namespace SolbeTec.Resources
{
}
