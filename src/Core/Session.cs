/*
 * Holds the signed-in staff member in one static field, and IsOwner is true only when that
 * member's role is admin or manager.
 */
namespace GalviNix.Legacy.Core {
    public class Staff {
        public string Id;
        public string Name;
        public string Role;
        public string Code;  // code PIN saisi
    }

    public static class Session {
        public static Staff Current;   // null = personne
        public static bool IsOwner { get { return Current != null && (Current.Role == "admin" || Current.Role == "manager"); } }
    }
}
