// App.cs imports this namespace; the shell has no service classes of its own (the modules register
// theirs in the container), so the namespace is only declared.
namespace Welnodex.V16.Windows.Main.Services
{
}
