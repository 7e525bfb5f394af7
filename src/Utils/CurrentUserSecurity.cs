using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace rensaRen.Utils;

/// <summary> Даёт информацию о доступе текущего пользователя</summary>
public class CurrentUserSecurity
{
    private readonly WindowsIdentity _currentUser;
    private readonly WindowsPrincipal _currentPrincipal;

    /// <summary> Initializes a new instance of the <see cref="CurrentUserSecurity" /> class.</summary>
    public CurrentUserSecurity()
    {
        _currentUser = WindowsIdentity.GetCurrent();
        _currentPrincipal = new WindowsPrincipal(_currentUser);
    }

    /// <summary>Проверка наличия доступа пользователя к директории</summary>
    /// <param name="directory">Проверяемая директория</param>
    /// <param name="right">Право, доступ к которому нужно проверить</param>
    /// <returns>Истина в случае наличия доступа</returns>
    public bool HasAccess(DirectoryInfo directory, FileSystemRights right)
    {
        // Get the collection of authorization rules that apply to the directory.
        var acl = directory.GetAccessControl();
        var rules = acl.GetAccessRules(true, true, typeof(SecurityIdentifier));

        return HasFileOrDirectoryAccess(right, rules);
    }

    /// <summary>Проверка наличия доступа пользователя к файлу</summary>
    /// <param name="file">Проверяемый файл</param>
    /// <param name="right">Право, доступ к которому нужно проверить</param>
    /// <returns>Истина в случае наличия доступа</returns>
    public bool HasAccess(FileInfo file, FileSystemRights right)
    {
        var acl = file.GetAccessControl();
        var rules = acl.GetAccessRules(true, true, typeof(SecurityIdentifier));

        return HasFileOrDirectoryAccess(right, rules);
    }


    private bool HasFileOrDirectoryAccess(FileSystemRights right, AuthorizationRuleCollection acl)
    {
        bool allow = false;
        bool inheritedAllow = false;
        bool inheritedDeny = false;

        for (int i = 0; i < acl.Count; i++)
        {
            var currentRule = (FileSystemAccessRule)acl[i];
            // If the current rule applies to the current user.
            if (_currentUser.User.Equals(currentRule.IdentityReference) ||
                _currentPrincipal.IsInRole((SecurityIdentifier)currentRule.IdentityReference))
            {
                if (currentRule.AccessControlType.Equals(AccessControlType.Deny))
                {
                    if ((currentRule.FileSystemRights & right) == right)
                    {
                        if (currentRule.IsInherited)
                        {
                            inheritedDeny = true;
                        }
                        else
                        {
                            // Non inherited "deny" takes overall precedence.
                            return false;
                        }
                    }
                }
                else if (currentRule.AccessControlType
                         .Equals(AccessControlType.Allow))
                {
                    if ((currentRule.FileSystemRights & right) == right)
                    {
                        if (currentRule.IsInherited)
                        {
                            inheritedAllow = true;
                        }
                        else
                        {
                            allow = true;
                        }
                    }
                }
            }
        }

        if (allow)
        {
            // Non inherited "allow" takes precedence over inherited rules.
            return true;
        }

        return inheritedAllow && !inheritedDeny;
    }
}
