// Namespaces that the compiled views import and that hold no type yet.
namespace PeltaVel.Themes { }

namespace PeltaVel.ViewComponents { }
