// This program's namespaces that files import and that hold nothing yet.
namespace ApiCatalog.Exceptions { internal static class NamespaceMarker { } }
namespace ApiPolaris.CommonApi.Exceptions { internal static class NamespaceMarker { } }
namespace ApiPolaris.CommonApi.Messenger { internal static class NamespaceMarker { } }
namespace ApiPolaris.CommonApi.Models.Chiffrage { internal static class NamespaceMarker { } }
namespace ApiPolaris.CommonApi.Models.RetourArticleDispoTaille { internal static class NamespaceMarker { } }
namespace ApiPolaris.CommonApi.Models.RetourGetEncoursLivraison { internal static class NamespaceMarker { } }
namespace ApiPolaris.Identify { internal static class NamespaceMarker { } }
namespace ApiPolaris.Metier.BaseSetup.CommonApi.Models { internal static class NamespaceMarker { } }
namespace ApiPolaris.Model { internal static class NamespaceMarker { } }
namespace ApiPolaris.Tools { internal static class NamespaceMarker { } }
namespace ApiPolaris.Utils.ExtensionMethods { internal static class NamespaceMarker { } }
