// Stand-in for the missing libraries' types that the code imports (using static, alias) and uses nothing from: empty declarations.
namespace piu_Clients.ListingEngine { public static class MultiResults { } }
namespace TemplateObjet.TemplateObjets { public static class TemplateMail { } }
namespace RepClient.Tools { public static class MetierTrace { } }
