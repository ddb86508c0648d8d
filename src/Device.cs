using System.Xml.Serialization;
using PelteTor.Common;
using PelteTor.DataDef;

namespace PelteTor
{
}
