/*
 * Lists three ways of handling containers that other players have open.
 */
namespace SmartContainers {
    public enum ConcurrentChestModificationWorkaround { None, ExcludeContainersOpenedByOthers, BlockIfOtherContainersAreOpened, }
}
