/*
 * Declares a keyed storage service for single objects, object lists, raw byte files and avatar
 * images, each addressed by a key or file name and optionally placed under a subfolder or the root
 * directory. SyncKnight exposes one shared lock object for callers that coordinate access to the
 * store.
 */
namespace Toolkit.Services
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    ///     手机存储服务接口
    /// </summary>
    public interface ICacheService
    {
        /// <summary>
        ///     锁
        /// </summary>
        object SyncKnight { get; }

        /// <summary>
        ///     初始化文件夹
        /// </summary>
        /// <param name="foldername"> 文件夹名 </param>
        /// <returns> 是否成功创建</returns>
        bool Init(string foldername);

        bool DeleteFolder(string foldername, string lf = null);

        /// <summary>
        ///     保存某个对象
        /// </summary>
        bool PutOne<T>(T obj, string key, bool inRootDirectory = false) where T : class;

        /// <summary>
        ///     获取某个对象
        /// </summary>
        T GetOne<T>(string key, bool inRootDirectory = false) where T : class;

        void RemoveOne(string key, bool inRootDirectory = false);

        /// <summary>
        /// PutMany only needs reference types, while GetMany's new() constraint lets items be
        /// constructed when read back.
        /// </summary>
        bool PutMany<T>(IEnumerable<T> obj, string key, string subfolder = null) where T : class;

        IEnumerable<T> GetMany<T>(string key, string subfolder = null) where T : new();

        bool Remove(string key, string subfolder = null);

        /// <summary>
        /// PutFile reports no result, unlike PutOne and PutMany, which return a bool.
        /// </summary>
        void PutFile(byte[] data, string key, string subfolder = null);

        byte[] GetFile(string key, string subfolder = null);

        bool DeleteFile(string key, string subfolder = null, bool isroot = false);

        bool IsFileExists(string filename, string subfolder = null);

        /// <summary>
        /// The nullable result leaves room for returning no modification time.
        /// </summary>
        DateTimeOffset? GetFileLastModified(string filename, string subfolder, bool isAccountAvatar);

        string GetAvatarSource(string filename, string subfolder = null);

        void SaveAvatar(byte[] data, string filename, string subfolder, bool isAccountAvatar);

        byte[] GetAvatar(string filename, string subfolder, bool isAccountAvatar);

        bool SaveAvatarData<T>(IEnumerable<T> obj, string key, string subfolder, bool isAccountAvatar)
            where T : class;

        IEnumerable<T> GetAvatarData<T>(string key, string subfolder, bool isAccountAvatar) where T : new();
    }
}
