namespace Boards { public class Placeholder {} }
