/*
 * Generic repository contract whose queries take predicates over XElement. Insert, Update and
 * Delete have an autoPersist flag that defaults to true, and Save is a separate call.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace DalroFen.Utils.XmlRepositories.Repositories
{
    public interface IRepository<T>
    {
        IEnumerable<T> GetAll();
        IEnumerable<T> GetAll(object parentId);
        IEnumerable<T> GetAll(Func<XElement, bool> predicate);
        bool Any(Func<XElement, bool> predicate);
        T GetOne(Func<XElement, bool> predicate);
        T Insert(T entity, bool autoPersist = true);
        void Update(T entity, bool autoPersist = true);
        void Delete(T entity, bool autoPersist = true);
        void Save();
    }
}
