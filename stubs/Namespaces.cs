// Stand-in for the game: namespaces the mod imports that hold none of the types it uses.
namespace Ascent.Actions { internal static class NamespaceMarker { } }
namespace Ascent.CharacterGeneration { internal static class NamespaceMarker { } }
namespace Ascent.Generation { internal static class NamespaceMarker { } }
namespace Ascent.Generation.Components { internal static class NamespaceMarker { } }
namespace Ascent.Items { internal static class NamespaceMarker { } }
namespace Ascent.Managers { internal static class NamespaceMarker { } }
namespace Ascent.Maps.Generation { internal static class NamespaceMarker { } }
namespace Ascent.Quests { internal static class NamespaceMarker { } }
