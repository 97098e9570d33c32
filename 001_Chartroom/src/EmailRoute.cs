/*
 * Names four outcomes for sending email, one of them Cancelled.
 */
namespace Chartroom.App;

internal enum EmailRoute { Outlook, Mapi, Fallback, Cancelled }
