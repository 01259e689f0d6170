namespace Hivekeeper.Modules {
    // A bee's role.
    public enum BeeType { Worker, Nurse, Guard }
}
