/*
 * Holds process-wide shared state: the current UpperServiceProvider, instrument info and the
 * current user set. Each is created lazily on first read, so assigning null makes the next read
 * build a fresh default. Each assignment to CurrentUserSet runs every registered change handler;
 * ResetUpperService triggers them too, because it assigns through that setter.
 */
using Qualero.LineGene.Models;

namespace Qualero.LineGene.Services
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// 上位机服务
    /// </summary>
    public static class UpperService
    {
        private static UpperServiceProvider _current;
        private static UpperInstrumentsInfo _upperInstrumentsInfo;
        private static CurrentUserSet _currentUserSet;

        /// <summary>
        /// 获取当前上位机服务器提供者
        /// </summary>
        public static UpperServiceProvider Current
        {
            get
            {
                if (_current == null)
                    _current = new UpperServiceProvider();
                return _current;
            }
            set
            {
                _current = value;
            }
        }

        public static UpperInstrumentsInfo UpperInstrumentsInfo
        {
            get
            {
                if (_upperInstrumentsInfo == null)
                    _upperInstrumentsInfo = new UpperInstrumentsInfo();
                return _upperInstrumentsInfo;
            }
            set
            {
                _upperInstrumentsInfo = value;
            }
        }

        public static CurrentUserSet CurrentUserSet
        {
            get
            {
                if (_currentUserSet == null)
                    _currentUserSet = new CurrentUserSet();
                return _currentUserSet;
            }
            set
            {
                _currentUserSet = value;
                // Handlers run on every assignment, including null, in list order on the assigning
                // thread.
                UserInfoChanged();
            }
        }

        public static void ResetUpperService()
        {
            // Both properties are set to null so the next reads create new empty instances. Going
            // through the CurrentUserSet setter also fires the change handlers.
            UpperInstrumentsInfo = null;
            CurrentUserSet = null;
        }

        /// <summary>
        /// Public list of callbacks; every one runs whenever CurrentUserSet is assigned.
        /// </summary>
        public static List<Action> UserInfoChangedHandler = new List<Action>();

        private static void UserInfoChanged()
        {
            foreach (var hander in UserInfoChangedHandler)
                hander();
        }
    }
}
