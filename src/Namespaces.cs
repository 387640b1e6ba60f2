// Namespaces that the scripts import and that hold none of the types they use.
namespace TellaDor.Licensing
{
}

namespace TellaDor.Scenario.Actions
{
}

namespace VehicleDynamics.ComponentBasedModel
{
}

namespace VehicleDynamics.Config
{
}

namespace VehicleDynamics.Control
{
}

namespace VehicleDynamics.EventBasedModel
{
}

namespace VehicleDynamics.Workflow
{
}
