// Placeholder until the content lands.
namespace RoR2 { public static class Vanilla { public static UnityEngine.Object Build(string address) => null; } }
