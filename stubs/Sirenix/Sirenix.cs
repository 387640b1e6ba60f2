// Stand-in for Odin Inspector (Sirenix): editor-only attributes and serialization; the files import the namespaces only.
namespace Sirenix.OdinInspector
{
}

namespace Sirenix.OdinInspector.Editor
{
}

namespace Sirenix.Serialization
{
}
