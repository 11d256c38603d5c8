using System.Diagnostics;
using System.Resources;
using Debugger = System.Diagnostics.Debugger;

namespace std
{
}
