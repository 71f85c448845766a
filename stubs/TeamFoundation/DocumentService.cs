// Stand-in for Team Explorer's work item DocumentService, which no package registry serves. It
// opens no window and asks no server: what Team Explorer would show, it prints, and each
// document it hands out counts the Release calls it gets. Like the server, it refuses to run a
// query that is not WIQL.
using System;
using System.Collections.Generic;
using Microsoft.TeamFoundation.Client;

namespace Microsoft.VisualStudio.TeamFoundation.WorkItemTracking
{
    public interface IWorkItemDocument
    {
        void Release(object owner);
    }

    public interface IQueryDocument
    {
        string Name { get; set; }
        void Release(object owner);
    }

    public interface IResultsDocument
    {
        void Release(object owner);
    }

    public class Document : IWorkItemDocument, IQueryDocument, IResultsDocument
    {
        public int Id;
        public string Server, Project, Wiql;

        public string Name { get; set; }

        public int Releases { get; private set; }

        public void Release(object owner)
        {
            Releases++;
        }
    }

    public class DocumentService
    {
        /// <summary>Every document handed out, in order.</summary>
        public readonly List<Document> Documents = new List<Document>();

        public IWorkItemDocument GetWorkItem(TeamFoundationServer server, int id, object owner)
        {
            return Hand(new Document { Id = id, Server = server.Url });
        }

        public void ShowWorkItem(IWorkItemDocument item)
        {
            Document document = (Document)item;
            Console.WriteLine("work item {0} opened from {1}", document.Id, document.Server);
        }

        public IQueryDocument CreateQuery(TeamFoundationServer server, string project, bool saved, string wiql, object owner)
        {
            return Hand(new Document { Server = server.Url, Project = project, Wiql = wiql });
        }

        public IResultsDocument GetResults(IQueryDocument query, object owner)
        {
            Document document = (Document)query;
            // The server refuses a query that is not WIQL, before it hands out any results.
            if (!document.Wiql.TrimStart().StartsWith("SELECT", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("The query is not valid WIQL.");
            return Hand(new Document { Name = document.Name, Server = document.Server, Project = document.Project, Wiql = document.Wiql });
        }

        public void ShowResults(IResultsDocument results)
        {
            Document document = (Document)results;
            Console.WriteLine("results \"{0}\" of project {1} on {2}: {3}", document.Name, document.Project, document.Server, document.Wiql);
        }

        private Document Hand(Document document)
        {
            Documents.Add(document);
            return document;
        }
    }
}
