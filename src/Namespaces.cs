// This program's namespaces that files import and that hold nothing yet.
namespace ApiCatalog.Exceptions { internal static class NamespaceMarker { } }
namespace ApiPolaris.Identify { internal static class NamespaceMarker { } }
namespace ApiPolaris.Model { internal static class NamespaceMarker { } }
namespace ApiPolaris.Tools { internal static class NamespaceMarker { } }
