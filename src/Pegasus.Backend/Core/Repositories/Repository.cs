/*
 * Defines generic data access and its NHibernate implementation. Each call without a session opens
 * and disposes one of its own, and writes commit in their own transaction. Entities returned from
 * these calls are detached. The *WithSession members let a caller share one session that it opens
 * and owns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using NHibernate;

namespace Pegasus.Backend.Core.Repositories
{
    public interface IRepository<T>
    {
        IQueryable<T> GetAll();

        IQueryable<T> FindBy(Expression<Func<T, bool>> predicate);

        T Get(Guid id);

        void Add(T entity);

        void AddOrUpdate(T entity);

        void Remove(Guid id);

        ISession OpenSession();

        T GetWithSession(ISession session, Guid id);

        void SaveOrUpdateWithSession(ISession session, T entity);
    }

    /// <summary>
    /// The NHibernate repository: each call works on a session of its own and each write commits;
    /// GetAll and FindBy read again each time their result is enumerated.
    /// </summary>
    public class NHibernateRepository<T> : IRepository<T> where T : class
    {
        private readonly ISessionFactory _sessionFactory;

        public NHibernateRepository(ISessionFactory sessionFactory)
        {
            _sessionFactory = sessionFactory;
        }

        public IQueryable<T> GetAll()
        {
            // AsQueryable over a plain sequence means that any further Where or OrderBy runs in
            // memory. For example, GetAll().Where(...) loads every row and then filters.
            return Load(query => query).AsQueryable();
        }

        public IQueryable<T> FindBy(Expression<Func<T, bool>> predicate)
        {
            // The predicate goes into the NHibernate LINQ query, so it must use only members that
            // NHibernate can translate to SQL.
            return Load(query => query.Where(predicate)).AsQueryable();
        }

        public T Get(Guid id)
        {
            using (var session = OpenSession())
            {
                // Returns null when no row has this id. Lazy collections on the result cannot load
                // after the session is disposed.
                return session.Get<T>(id);
            }
        }

        public void Add(T entity)
        {
            // Save inserts. For an assigned id that already exists, the insert conflicts with the
            // primary key.
            Write(session => session.Save(entity));
        }

        public void AddOrUpdate(T entity)
        {
            Write(session => session.SaveOrUpdate(entity));
        }

        public void Remove(Guid id)
        {
            Write(session =>
            {
                // A missing id finds nothing and is silently ignored.
                var entity = session.Get<T>(id);
                if (entity != null)
                {
                    session.Delete(entity);
                }
            });
        }

        public ISession OpenSession()
        {
            // The caller owns the returned session and must dispose it.
            return _sessionFactory.OpenSession();
        }

        public T GetWithSession(ISession session, Guid id)
        {
            return session.Get<T>(id);
        }

        public void SaveOrUpdateWithSession(ISession session, T entity)
        {
            session.SaveOrUpdate(entity);
            // Flush sends the SQL immediately but opens no transaction. Whether the write commits
            // depends on the caller's session.
            session.Flush();
        }

        private IEnumerable<T> Load(Func<IQueryable<T>, IQueryable<T>> query)
        {
            List<T> entities;
            using (var session = OpenSession())
            {
                // The rows must be read with ToList while the session is still open. The yield
                // loop below only walks the finished list.
                entities = query(session.Query<T>()).ToList();
            }
            foreach (var entity in entities)
            {
                yield return entity;
            }
        }

        private void Write(Action<ISession> write)
        {
            using (var session = OpenSession())
            using (var transaction = session.BeginTransaction())
            {
                // If write throws, Commit is skipped and disposing the transaction rolls it back.
                write(session);
                transaction.Commit();
            }
        }
    }
}
