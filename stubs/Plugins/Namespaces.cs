// Stand-ins for namespaces the scripts only name in a using directive (parts of the engine and of
// plug-ins whose types the scripts do not use).
namespace P31RestKit { }
namespace Ink.Runtime { }
namespace Uniject { }
namespace SpriteGlow { }
namespace PolyAndCode.UI { }
namespace Pixelplacement { }
namespace UnityEngine.Audio { }
