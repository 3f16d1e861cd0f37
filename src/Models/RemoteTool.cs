/*
 * Lists the two remote desktop tools the program can use.
 */
namespace Welvatro.Models;

public enum RemoteTool { AnyDesk, RustDesk }
