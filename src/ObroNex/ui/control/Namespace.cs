// Declares the namespace that LanvaRixPluginApplication imports; nothing that the plug-in uses lives here.
namespace ObroNex.ui.control
{
}
